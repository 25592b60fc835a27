/*
 * Decodes one ItNanaco history block into an operation code, an amount, a balance, a serial number
 * and a bit-packed timestamp. Static helpers format the card number and read point balances from
 * raw bytes. ConvertNanacoPointAll calls ConvertNanacoPoint once for each of two 5-byte point
 * entries and sums the results.
 */
using System;

namespace pelvaLio.FeliCa
{
    public struct ItNanaco
    {
        public static ushort SystemCode = 0xFE00;
        public static ushort SeviceCode = 0x564F;
        public static ushort SeviceCodeInfo = 0x558B;
        public static ushort SeviceCodeQuicPayInfo = 0x35CB;
        public static ushort SeviceCodePoint = 0x560B;

        private byte procCode;  // 操作コード
        public byte ProcCode
        {
            get { return this.procCode; }
            private set {this.procCode = value;}
        }
        public string ProcString
        {
            get   {
                // Codes 0x6F and 0x70 both map to the charge label; any code not listed gives an
                // empty string.
                switch (this.procCode)
                {
                    case 0x35: return "引継";
                    case 0x47: return "支払";
                    case 0x6F: return "チャージ";
                    case 0x70: return "チャージ";
                    case 0x83: return "ポイント交換";
                    default:   return String.Empty;
                }
            }
        }
        private int serialNo;  // 連番
        public int SerialNo
        {
            get { return this.serialNo; }
            private set {this.serialNo = value;}
        }
        private DateTime date; // 操作日時
        public DateTime Date
        {
            get { return this.date; }
            private set {this.date = value;}
        }
        private int money;      // チャージ／消費金額
        public int Money
        {
            get { return this.money; }
            private set { this.money = value; }
        }
        private int balance;    // 残高
        public int Balance
        {
            get { return this.balance; }
            private set { this.balance = value; }
        }
        // コンストラクタ
        public ItNanaco(byte[] data, int index)
        {
            this.procCode = data[0];
            this.money = ItMisc.ToInt(data, 1);
            this.balance = ItMisc.ToInt(data, 5);
            this.serialNo = ItMisc.ToShort(data, 13);
            // Bytes 9 to 12 hold the time as packed bits, from the top: 11 bits of year offset, 4
            // of month, 5 of day, 6 of hour and 6 of minute.
            int timedt = ItMisc.ToInt(data, 9);
            int Year = 2000 + (timedt >> 21);
            int Month = (timedt >> 17) & 15;
            int Day = ((timedt >> 12) & 31);
            int Hour = (timedt >> 6) & 63;
            int Min = (timedt) & 63;
            // An impossible field, such as month 0 or an index outside 0 to 59, gives the start of
            // 2000 instead of an exception.
            try 
            {
                this.date = new DateTime(Year, Month, Day, Hour, Min, index);
            }
            catch (Exception)
            {
                this.date = new DateTime(2000, 1, 1, 0, 0, 0);
            }
        }
        // 表示用ナナコ番号取得
        static public string ConvertNanacoNo(byte[] data)
        {
            // At least 16 bytes are required even though only the first 8 are printed; shorter
            // input gives an empty string.
            if (data.Length < 16)
                return String.Empty;
            string strNanacoNum = string.Empty;
            for (int i = 0; i < 8; ++i)
            {
                // 4,8,12ケタ目でハイフンを入れる
                switch (i)
                {
                    case 2:
                    case 4:
                    case 6:
                        strNanacoNum += "-";
                        break;
                }
                // Each byte prints as its two nibbles in decimal, so 0x12 adds "12"; a nibble
                // above 9 prints as two digits, so 0x1A adds "110".
                strNanacoNum += Convert.ToString(data[i] >> 4) + Convert.ToString(data[i] & 0x0F);
            }
            return strNanacoNum;
        }
        // ポイントと有効期限取得
        static public void ConvertNanacoPoint(byte[] data, ref int point, ref DateTime date)
        {
            // Input shorter than 5 bytes leaves both point and date as the caller passed them.
            if (data.Length < 5)
                return;
            // Bytes 0 to 2 are ORed into point as a big-endian 24-bit number, so point must start
            // at 0; for example 00 01 F4 gives 500.
            point |= data[0] << 16;
            point |= data[1] << 8;
            point |= data[2];
            // Bytes 3 and 4 pack 7 bits of year offset, 4 of month and 5 of day.
            int timedt = ItMisc.ToShort(data, 3);
            int Year = 2000 + (timedt >> 9);
            int Month = (timedt >> 5) & 0x0F;
            int Day = timedt & 0x1F;
            // An invalid date leaves date unchanged and does not throw.
            try
            {
                date = new DateTime(Year, Month, Day);
            }
            catch (Exception)
            { }
        }
        // 両方のポイントを取得
        static public int ConvertNanacoPointAll(byte[] data)
        {
            int ret = 0;
            for (int i = 0; i < 2; ++i )
            {
                DateTime dtTmp = new DateTime(1, 1, 1);
                int ptTmp = 0;
                byte[] byData = new byte[5];
                // Entry i starts at offset i*5, so data needs at least 10 bytes; the expiry dates
                // are read but discarded and only the points are summed.
                Array.Copy(data, i * 5, byData, 0, 5);
                ConvertNanacoPoint(byData, ref ptTmp, ref dtTmp);
                ret += ptTmp;
            }
            return ret;
        }
    }
}
