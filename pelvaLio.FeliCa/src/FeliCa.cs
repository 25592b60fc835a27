/*
 * Decodes raw FeliCa block bytes into read-only history records for several card layouts
 * (ItNicopa, ItCica, ItSetamaru, ItNicePass, ItWaon). Each struct's constructor takes a block of
 * bytes (ItWaon takes two) and pulls its fields through the ItMisc helpers for big-endian
 * integers, BCD digits and packed dates. All property setters are private, so values only ever
 * come from the constructor. Most constructors pass their index argument on as the seconds of the
 * record's date. Small tables turn codes into Japanese labels, and ItMisc also offers a flat-earth
 * distance and compass bearing helper.
 */
using System;
using System.Linq;
using System.Data.SQLite;

namespace pelvaLio.FeliCa
{
    public class ItMisc
	{
		/// <summary>
		/// Reads the bytes at index and index+1 as a big-endian signed 16-bit value. The copy is
		/// reversed because BitConverter reads in machine order, which this assumes is
		/// little-endian. Example: 0x12,0x34 gives 0x1234 = 4660, and a first byte of 0x80 or more
		/// gives a negative value, which callers undo by casting to ushort or by masking bits.
		/// </summary>
		public static short ToShort(byte[] data, int index)
		{
			//byte[]は常にBigEndianなのでLittle形式に並び順を入れ替えてから処理します
			byte[] ncopy = new byte[2]{data[index], data[index + 1]};
			Array.Reverse (ncopy);
			return BitConverter.ToInt16 (ncopy, 0);
		}
		/// <summary>
		/// Reads the two bytes in machine order with no swap, so on a little-endian host
		/// data[index] is the low byte.
		/// </summary>
		public static short ToShortRev(byte[] data, int index)
		{
			return BitConverter.ToInt16 (data, index);
		}
		/// <summary>
		/// Builds the big-endian 32-bit value with shifts, so the result does not depend on host
		/// byte order. Example: 0x01,0x02,0x03,0x04 gives 0x01020304, and a first byte of 0x80 or
		/// more makes the result negative.
		/// </summary>
		public static int ToInt(byte[] data, int index)
		{
			//byte[]は常にBigEndianなのでLittle形式に並び順を入れ替えてから処理します
			int iRet = data[index + 0] << 24;
			iRet |= data[index + 1] << 16;
			iRet |= data[index + 2] << 8;
			iRet |= data[index + 3];
			return iRet;
		}
		public static int ToIntRev(byte[] data, int index)
		{
			return BitConverter.ToInt32 (data, index);
		}
		//BCDの数値
		public static int ToNum(byte[] data, int lastIndex, int length)
		{
			// Decodes length packed-BCD bytes walking backwards from lastIndex, so the byte at
			// lastIndex holds the most significant two digits. Example: data[5]=0x34,
			// data[4]=0x12, lastIndex 5, length 2 gives 34, then 3412. Nibbles above 9 are not
			// rejected.
			int num = 0;
			for (int loop = 0; loop < length; loop++) {
				num *= 100;
				num += ((data [lastIndex - loop] >> 4) * 10
					+ (data [lastIndex - loop] & 15));
			}
			return num;
		}
		public static int ToNumRev(byte[] data, int startIndex, int length)
		{
			// Walks forward from startIndex instead, so 0x12,0x34 gives 1234.
			int num = 0;
			for (int loop = 0; loop < length; loop++) {
				num *= 100;
				num += ((data [startIndex + loop] >> 4) * 10
				               + (data [startIndex + loop] & 15));
			}
			return num;
		}
		public static DateTime ToDate(ushort dateNum, int hour, int min, int sec)
		{
			// Unpacks a 16-bit date: the top 7 bits are years after 2000, the next 4 bits the
			// month, and the low 5 bits the day. Example: 0x2A85 has a year field of 21, month 4
			// and day 5.
			int year = 2000 + (dateNum >> 9);
			int month = (dateNum >> 5) & 0xf;
			int day = (dateNum >> 0) & 0x1f;
			// Any out-of-range field, such as month 0, day 0 or a seconds value above 59, makes
			// the constructor throw, and the fixed fallback at the start of 2000 is returned
			// instead.
			try {
				return new DateTime(year, month, day, hour, min, sec);
			}
			catch (Exception /*e*/)
			{
				return new DateTime(2000, 1, 1, 0, 0, 0);
			}
		}
		//特異点に注意（Lat 0 and Lng 0）
		public static void GetDistance(double dLatA, double dLngA, double dLatB, double dLngB, ref float distance, ref float angle)
		{
			// A point at exactly latitude 0 and longitude 0 counts as missing, and both outputs
			// become 0.
			if ((dLatA == 0 && dLngA == 0) || (dLatB == 0 && dLngB == 0)) {
				distance = 0;
				angle = 0;
				return;
			}
			double d = Math.PI / 180.0;  //0.017453292519943
			double longitude = d * (dLngB - dLngA);  //経度の差
			double latitude = d * (dLatB - dLatA);   //緯度の差
			const int equatorialRadius = 6378137;  //赤道半径(m)
			// Flat-earth approximation: the longitude difference is scaled by the cosine of the
			// first point's latitude only, so accuracy drops over long spans. The distance below
			// is in kilometres.
			double evalX = equatorialRadius * longitude * Math.Cos(dLatA * d); // 東西距離(X)
			double evalY = equatorialRadius * latitude;     // 南北距離(Y)
			
			distance = (float)(Math.Sqrt(evalX * evalX + evalY * evalY) / 1000.0);  //三平方の定理で斜辺の距離
			
			// Atan2 gives a math angle counterclockwise from east, and the branches below turn it
			// into a bearing clockwise from north in [0, 360). Trace: east 0 becomes 450, then 90;
			// north 90 becomes 360, then 0; west 180 becomes 270; south -90 becomes 180.
			float angleDeg = (evalX==0 && evalY==0)? 0: (float)(180.0 / Math.PI * Math.Atan2 (evalY, evalX));
			if (angleDeg >= 0) {
				angle = 180.0f - angleDeg + 270.0f;
				if (angle >= 360.0f) {
					angle -= 360.0f;
				}
			} else {
				angle = -angleDeg + 0.0f + 90.0f;
			}
		}
	}
    public struct ItNicopa
	{
		DateTime date;
		int money; //乗車後残額
		int charge; //チャージ額
		int balance; //パスケース内残り金額（＝オートチャージが使える額）
		int inStation;
		int outStation;
		
		public DateTime Date {
			get { return date; }
			private set { date = value; }
		}
		public int Money {
			get { return money; }
			private set { money = value; }
		}
		public int Charge {
			get { return charge; }
			private set { charge = value; }
		}
		public int Balance {
			get { return balance; }
			private set { balance = value; }
		}
        public int InStation
        {
			get { return inStation; }
			private set { inStation = value; }
		}
        public int OutStation
        {
			get { return outStation; }
			private set { outStation = value; }
		}
		
        public ItNicopa(byte[] data, int index)
        {
			// The low 12 bits of bytes 3-4 pack the hour in the upper 6 bits and the minute in the
			// lower 6. Example: 14:30 is 14*64+30 = 926 = 0x39E. Because index becomes the
			// seconds, an index above 59 yields the fallback date.
			int iTime = ItMisc.ToShort (data, 3) & 0xfff;
			date = ItMisc.ToDate (
				(ushort)ItMisc.ToShort (data, 0),
                iTime >> 6,
                iTime & 0x3f,
				index);
			
			short sCharge = ItMisc.ToShort (data, 10);
			// Bytes 10-11 hold a 12-bit two's-complement amount in units of 10. If bit 11 is
			// clear, the low 12 bits are used; otherwise ORing with the mask as an int
			// (0xFFFFF000) sign-extends it. Example: 0x064 gives 1000, and 0xFFF gives -10.
			const int MinusMask = unchecked((short)0xf000);
			charge = ((sCharge & 0x800) == 0)?(sCharge & 0xfff) * 10:(sCharge | MinusMask) * 10;
			// Bytes 12-13 and 14-15 are signed 16-bit amounts, also scaled by 10. The stations are
			// the raw signed values of bytes 5-6 and 7-8.
			money = (ItMisc.ToShort (data, 12) * 10);
			balance = (ItMisc.ToShort (data, 14) * 10);
			inStation = ItMisc.ToShort (data, 5);
			outStation = ItMisc.ToShort (data, 7);
		}
		
		public static ushort SystemCode = 0x8287;
		public static ushort SeviceCode = 0x898f;
	}
    public struct ItCica
	{
		DateTime date;
		int money; //乗車後残額
		int charge; //チャージ額
		int balance; //パスケース内残り金額（＝オートチャージが使える額）
		int inStation;
        int outStation;

        public DateTime Date
        {
			get { return date; }
			private set { date = value; }
		}
        public int Money
        {
			get { return money; }
			private set { money = value; }
		}
        public int Charge
        {
			get { return charge; }
			private set { charge = value; }
		}
        public int Balance
        {
			get { return balance; }
			private set { balance = value; }
		}
        public int InStation
        {
			get { return inStation; }
			private set { inStation = value; }
		}
        public int OutStation
        {
			get { return outStation; }
			private set { outStation = value; }
		}
		
        public ItCica(byte[] data, int index)
        {
			int iTime = ItMisc.ToShort (data, 3) & 0xfff;
			// The value 0x7FF in the 12 time bits switches to the upper 12 bits of bytes 2-3,
			// which are then split into hour and minute the same way.
			if (iTime == 0x7ff) {
				iTime = ItMisc.ToShort (data, 2) >> 4;
			}
			date = ItMisc.ToDate (
				(ushort)ItMisc.ToShort (data, 0),
                iTime >> 6,
                iTime & 0x3f,
				index);
			
			short sCharge = ItMisc.ToShort (data, 10);  //上位に0x5か0x1
			// The top nibble of bytes 10-11 decides where the signed amount goes. Type 1 fills
			// money and zeroes charge, and any other value fills charge and zeroes money.
			short type = (short)(sCharge >> 12);
			const int MinusMask = unchecked((short)0xf000);
			int amount = ((sCharge & 0x800) == 0)?(sCharge & 0xfff) * 10:(sCharge | MinusMask) * 10;
			if (type == 1) {
				money = amount;
				charge = 0;
			} else {
				money = 0;
				charge = amount;
			}
			balance = (ItMisc.ToShort (data, 14) * 10);
			inStation = ItMisc.ToShort (data, 5);
			outStation = ItMisc.ToShort (data, 7);
		}
		
		public static ushort SystemCode = 0x8157;
		public static ushort SeviceCode = 0x898f;
	}
    public struct ItSetamaru
	{
		byte terminalCode;
		byte procCode;
		DateTime date;
		byte stationCode;
		int balance;
		sbyte point;
		int sumPoint;
		int serialNo;

        public byte TerminalCode
        {
			get { return terminalCode; }
			private set { terminalCode = value; }
		}
        public String terminalString
        {
			get { 
				switch (terminalCode) {
				case 0x17:
					return "駅端末";
				case 0x36:
					return "車載端末";
				default:
					return String.Empty;
				}
			}
		}
        public byte ProcCode
        {
			get { return procCode; }
			private set { procCode = value; }
		}
        public String ProcString
        {
			get { 
				switch (procCode) {
				case 2:
					return "チャージ";
				case 0x10:
					return "支払";
				default:
					return String.Empty;
				}
			}
		}
        public DateTime Date
        {
			get { return date; }
			private set { date = value; }
		}
        public byte StationCode
        {
			get { return stationCode; }
			private set { stationCode = value; }
		}
        public String StationString
        {
			get { 
				// stationCode is a byte, so only the upper bound can fail. Codes 19 and up, and
				// table slots holding "", give an empty string.
				if (stationCode < 0 || stationCode >= stationArray.Length) {
					return String.Empty;
				} else {
					return stationArray [stationCode];
				}
			}
		}
        public int Balance
        {
			get { return balance; }
			private set { balance = value; }
		}
        public sbyte Point
        {
			get { return point; }
			private set { point = value; }
		}
        public int SumPoint
        {
			get { return sumPoint; }
			private set { sumPoint = value; }
		}
        public int SerialNo
        {
			get { return serialNo; }
			private set { serialNo = value; }
		}
		private static string[] stationArray = { "", "", "", "", "", "", "三軒茶屋", "", "西太子堂", "若林", "松陰神社前", "世田谷", "上町", "宮の坂", "", "山下", "", "松原", "下高井戸"};
		
        public ItSetamaru(byte[] data, int index)
        {
			terminalCode = data[0];
			procCode = data[1];
			// Only the date comes from bytes 3-4. Hour and minute are 0, and index becomes the
			// seconds.
			date = ItMisc.ToDate ((ushort)ItMisc.ToShort (data, 3), 0, 0, index);
			stationCode = data [6];
			// Bytes 9-10 are read in machine order with no swap, while bytes 12-13 and 14-15 are
			// big-endian. Byte 11 is reinterpreted as signed, so 0xFF becomes -1.
			balance = ItMisc.ToShortRev (data, 9);
			point = (sbyte)data [11];
			sumPoint = ItMisc.ToShort (data, 12);
			serialNo = ItMisc.ToShort (data, 14);
		}
		
		public static ushort SystemCode = 0x802b;
		public static ushort SeviceCode = 0x324f;
	}
    public struct ItNicePass
	{
		DateTime date;
		int money; //乗車後残額
		int balance; //パスケース内残り金額（＝オートチャージが使える額）
		int inStation;
		int outStation;
		byte typeCode;
		byte procCode;

        public DateTime Date
        {
			get { return date; }
			private set { date = value; }
		}
        public int Money
        {
			get { return money; }
			private set { money = value; }
		}
        public int Balance
        {
			get { return balance; }
			private set { balance = value; }
		}
		private string StationString (int station)
		{
			// Accepts codes 830010 to 830180 and maps each run of ten codes to one table slot:
			// 830050 and 830055 both map to slot 5. The range check keeps the index within slots 1
			// to 18 of the 19-entry table.
			if (station < 830010 || station > 830180) {
				return String.Empty;
			}
			try {
				return stationArray [(station - 830000) / 10];
			} catch (Exception /*e*/) {
				return String.Empty;
			}
		}
        public int InStation
        {
			get { return inStation; }
			private set { inStation = value; }
		}
        public String InStationString
        {
			get { return StationString (inStation); }
		}
        public int OutStation
        {
			get { return outStation; }
			private set { outStation = value; }
        }
        public String OutStationString
        {
			get { return StationString (outStation); }
		}
        public byte TypeCode
        {
			get { return typeCode; }
			private set { typeCode = value; }
        }
        public String TypeString
        {
			get {
				switch (typeCode) {
				case 2:
					return "改札機";
				case 5:
					return "車載端末";
				case 7:
					return "窓口端末";
				case 8:
					return "券売機";
				case 10:
					return "入金機";
				default:
					return String.Empty;
				}
			}
		}
        public byte ProcCode
        {
			get { return procCode; }
			private set { procCode = value; }
		}
        public String ProcString
        {
			get {
				switch (procCode) {
				case 3:
					return "SF";
				case 9:
					return "入金";
				default:
					return String.Empty;
				}
			}
		}
		
		private static string[] stationArray = { "", "新浜松", "第一通り", "遠州病院", "八幡", "助信", "曳馬", "上島", "自動車学校前", "さぎの宮", "積志", "西ヶ崎", "小松", "浜北", "美薗中央公園", "小林", "芝本", "岩水寺", "西鹿島" };

        public ItNicePass(byte[] data, int index)
        {
			// Byte 2 counts 10-minute steps since midnight: 87 gives 870 minutes, which is 14:30.
			// Values of 144 or more give an hour of 24 or higher, which ToDate turns into its
			// fallback date.
			int iTime = data[2] * 10;
			date = ItMisc.ToDate (
				(ushort)ItMisc.ToShort (data, 0),
				iTime / 60,
                iTime % 60,
				index);
			
			short sCharge = ItMisc.ToShort (data, 11);
			const int MinusMask = unchecked((short)0xf000);
			// Uses the same signed 12-bit format scaled by 10, while the balance at bytes 13-14 is
			// kept unscaled.
			money = ((sCharge & 0x800) == 0)?(sCharge & 0xfff) * 10:(sCharge | MinusMask) * 10;
			balance = ItMisc.ToShort (data, 13);
			// Two 20-bit station codes share bytes 5-9. inStation is bytes 5 and 6 plus the high
			// nibble of 7, and outStation is the low nibble of 7 plus bytes 8 and 9. Widening the
			// mask to long keeps the shifted value non-negative when byte 5 has its top bit set.
			inStation = (int)((ItMisc.ToInt (data, 5) & 0xfffff000L) >> 12);
			outStation = ItMisc.ToInt (data, 6) & 0x000fffff;
			// Byte 10 splits into the terminal type (high nibble) and the process (low nibble),
			// which TypeString and ProcString then label.
			typeCode = (byte)(data[10] >> 4);
			procCode = (byte)(data[10] & 0xf);
		}
		
		public static ushort SystemCode = 0x040f;
		public static ushort SeviceCode = 0x030f;
	}
    public struct ItWaon
	{
		byte procCode;
		int serialNo;
		DateTime date;
		int money;
		int balance;
		int charge;

        public byte ProcCode
        {
			get { return procCode; }
			private set { procCode = value; }
		}
		public string ProcString{
			get{
				switch (procCode) {
				case 0x04:
					return "支払";
				case 0x0C:
				case 0x10:
					return "チャージ";
				case 0x18:
					return "ポイントダウンロード";
				case 0x1C:
					return "オートチャージ";
				case 0x28:
					return "支払取消";
				default:
					return String.Empty;
				}
			}
		}
        public int SerialNo
        {
			get { return serialNo; }
			private set { serialNo = value; }
		}
        public DateTime Date
        {
			get { return date; }
			private set { date = value; }
		}
        public int Money
        {
			get { return money; }
			private set { money = value; }
		}
        public int Balance
        {
			get { return balance; }
			private set { balance = value; }
		}
        public int Charge
        {
			get { return charge; }
			private set { charge = value; }
		}
		
        /// <summary>
        /// data1st supplies only the serial number from bytes 13-14, and Data2nd supplies every
        /// other field.
        /// </summary>
        public ItWaon(byte[] data1st, byte[] Data2nd, int index)
        {
			serialNo = ItMisc.ToShort (data1st, 13);
			procCode = Data2nd [1];
			// Bytes 2-5 form a bit field. The top 5 bits are years after 2005, read with an
			// unsigned shift so a set top bit cannot turn negative. Then come 4 bits of month, 5
			// of day, 5 of hour and 6 of minute, and index supplies the seconds.
			int dateNum = ItMisc.ToInt (Data2nd, 2);
			int year = 2005 + (int)((uint)dateNum >> 27);
			int month = (dateNum >> 23) & 0xf;
			int day = (dateNum >> 18) & 0x1f;
			int hour = (dateNum >> 13) & 0x1f;
			int min = (dateNum >> 7) & 0x3f;
			try {
				date = new DateTime (year, month, day, hour, min, index);
			} catch (Exception /*e*/) {
				date = new DateTime (2000, 1, 1, 0, 0, 0);
			}
			// The amounts are bit fields that cross byte boundaries: 15 bits above bit 13 of bytes
			// 5-8, 15 bits above bit 11 of bytes 7-10, and 14 bits above bit 10 of bytes 9-12.
			// They are not multiplied by 10.
			balance  = (ItMisc.ToInt (Data2nd, 5) >> 13) & 0x7fff;
			money  = (ItMisc.ToInt (Data2nd, 7) >> 11) & 0x7fff;
			charge  = (ItMisc.ToInt (Data2nd, 9) >> 10) & 0x3fff;
		}
        public static string ConvertWaonNo(byte[] data1, byte[] data2)
        {
			// Prints bytes 12-15 of the first block and bytes 0-3 of the second nibble by nibble,
			// with a space before bytes 2, 4 and 6, giving four groups of four digits such as
			// "1234 5678 9012 3456". A nibble above 9 prints two characters. Input shorter than 16
			// bytes gives an empty string.
			if (data1.Length < 16 || data2.Length < 16) {
				return String.Empty;
			}
			byte[] barrBytes = new byte[]{
				data1[12],data1[13],data1[14],data1[15],
				data2[0],data2[1],data2[2],data2[3]
			};
			string strBarr = String.Empty;
			for (int loop = 0; loop < 8; loop++) {
				if (loop%2 == 0 && loop != 0 && loop < 7) {
					strBarr += " ";
				}
		   		strBarr += Convert.ToString (barrBytes [loop] >> 4);
				strBarr += Convert.ToString (barrBytes [loop] & 0xf);
            }
			return strBarr;
		}
        public static void ConvertWaonPoint(byte[] data, ref int point, ref DateTime date)
        {
			// Input shorter than 16 bytes returns with point and date untouched.
			if (data.Length < 16) {
				return;
			}
			// Bytes 0-2 are ORed into point as a 24-bit big-endian number, so point must start at
			// 0 or its old bits remain.
			point = point | (data [0] << 16);
			point = point | (data [1] << 8);
			point = point | (data [2]);
			// Bytes 11, 12 and 13 each hold one BCD pair for the year after 2000, the month and
			// the day; for example, 0x25 decodes to 25. An invalid combination falls back to the
			// start of 2000.
			int year = ItMisc.ToNum (data, 11, 1);
			int month = ItMisc.ToNum (data, 12, 1);
			int day = ItMisc.ToNum (data, 13,1);
			try {
				date = new DateTime (2000 + year, month, day);
			} catch (Exception /*e*/) {
				date = new DateTime (2000, 1, 1, 0, 0, 0);
			}
		}
        public static int ConvertWaonPoint(byte[] data)
        {
			// Starts point at 0 and discards the date. Short input returns 0.
			DateTime date = new DateTime ();
			int point = 0;
			ConvertWaonPoint (data, ref point, ref date);
			return point;
		}
		
		public static ushort SystemCode = 0xfe00;
		public static ushort SeviceCode = 0x680b;
		
		public static ushort SeviceCodeInfo = 0x67cf;  //ブロック１：カード情報(７２７４：カード番号)
		public static ushort SeviceCodePoint = 0x684b;  //ポイント情報（ポイント・有効期限）
	}
}
