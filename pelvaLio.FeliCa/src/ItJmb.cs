/*
 * Decodes one ItJmb history block whose fields mix nibble-coded decimal digits with plain binary
 * bytes. Static helpers read the member number, name and expiry date from other blocks. GetBCD
 * selects a nibble by index, and MakeMoney and ConvertJmbNo build decimal values from those
 * nibbles in a fixed, swapped order.
 */
using System;
using System.Linq;

namespace pelvaLio.FeliCa
{
    public struct ItJmb
    {
        public static ushort SystemCode = 0xFE00;
        public static ushort SeviceCode = 0x300F;
        public static ushort SeviceCodeMember = 0x2F4B;
        public static ushort SeviceCodePoint = 0x2FCB;

        private byte procCode; // 処理種別コード
        public byte ProcCode
        {
            get { return this.procCode; }
            private set { this.procCode = value; }
        }
        // 処理種別文字列
        public string ProcString
        {
            get
            {
                switch (procCode)
                {
                    case 0x06:
                        return "支払";
                    case 0x19:
                        return "チャージ";
                    case 0x20:
                        return "口座戻し";
                    default:
                        return String.Empty;
                }
            }
        }

        private DateTime date; // 利用日時
        public DateTime Date
        {
            get { return this.date; }
            private set { this.date = value; }
        }
        private int money; // 金額
        public int Money
        {
            get { return this.money; }
            private set { this.money = value; }
        }
        private int balance; // 残高
        public int Balance
        {
            get { return this.balance; }
            private set { this.balance = value; }
        }

        // コンストラクタ
        public ItJmb(byte[] data, int index)
        {
            procCode = data[15];
            
            // 日付
            int year = ItMisc.ToNum(data, 14, 2);
            // Month and day are BCD bytes 12 and 11, and the year is BCD bytes 14 and 13, the high
            // digits in byte 14.
            int month = ItMisc.ToNum(data, 12, 1);
            int day = ItMisc.ToNum(data, 11, 1);

            // Hour and minute are built from decimal nibbles: bytes 0x00, 0x43, 0x01 at positions
            // 0 to 2 give hour 1*10+4 and minute 3*10+0, that is 14:30.
            int hour = (data[2] & 0x0F) * 10 + (data[1] >> 4);
            int min = (data[1] & 0x0F) * 10 + (data[0] >> 4);
            try
            {
                // An impossible field or an index outside 0 to 59 gives the start of 2000.
                this.date = new DateTime(year, month, day, hour, min, index);
            }
            catch (Exception)
            {
                this.date = new DateTime(2000, 1, 1, 0, 0, 0);
            }
            this.money = MakeMoney(data);
            this.balance = ItMisc.ToNum(data, 10, 4);
        }

        // データから金額を作る
        static private int MakeMoney(byte[] data)
        {
            // Eight digits, units first, each taken from a nibble index whose pairs are swapped; a
            // byte 0x12 at position 3 gives nibble 6 as hundreds and nibble 7 as tens, adding 120.
            int money = 0;
            money += GetBCD(data, 4);
            money += GetBCD(data, 7) * 10;
            money += GetBCD(data, 6) * 100;
            money += GetBCD(data, 9) * 1000;
            money += GetBCD(data, 8) * 10000;
            money += GetBCD(data, 11) * 100000;
            money += GetBCD(data, 10) * 1000000;
            money += GetBCD(data, 13) * 10000000;
            return money;
        }

        // バイト配列から1ニブル取得
        static private int GetBCD(byte[] data, int bcdIdx)
        {
            // Odd indexes take the low nibble of byte index/2 and even ones the high nibble, so
            // index 7 reads the low half of byte 3; a nibble above 9 is returned unchanged.
            if ((bcdIdx % 2) != 0)
                return data[bcdIdx / 2] & 0x0F;
            else
                return data[bcdIdx / 2] >> 4;
        }

        // 表示用JMB番号取得
        static public string ConvertJmbNo(byte[] data)
        {
            // Prints nibbles 30, 31, 28, 29, 26, 27, 24, 25 and 22, from bytes 15 back to 11, as
            // groups of 2, 3 and 4 digits separated by spaces; data needs at least 16 bytes.
            string retStr = string.Empty;
            retStr += Convert.ToString(GetBCD(data, 30));
            retStr += Convert.ToString(GetBCD(data, 31)) + " ";
            retStr += Convert.ToString(GetBCD(data, 28));
            retStr += Convert.ToString(GetBCD(data, 29));
            retStr += Convert.ToString(GetBCD(data, 26)) + " ";
            retStr += Convert.ToString(GetBCD(data, 27));
            retStr += Convert.ToString(GetBCD(data, 24));
            retStr += Convert.ToString(GetBCD(data, 25));
            retStr += Convert.ToString(GetBCD(data, 22));

            return retStr;
        }

        // 氏名取得
        static public string ConvertJmbName(byte[] data1, byte[] data2)
        {
            // The name is fixed at 26 chars: data1 fills it from position 0 and exactly 10 bytes
            // of data2 follow, so data1 can be at most 16 bytes; any position left unfilled stays
            // '\0'.
            char[] chrName = new char[26];

            // Both arrays are reversed in place, so the caller's buffers are changed and each
            // block's last byte becomes its first char.
            Array.Reverse(data1);
            Array.Reverse(data2);

            // Each byte is widened to a char with the same code value.
            Array.Copy(data1, chrName, data1.Length);
            Array.Copy(data2, 0, chrName, data1.Length, 10);

            return new string(chrName);
        }

        // 有効期限取得
        static public DateTime ConvertJmbExpDate(byte[] data)
        {
            DateTime ret;
            // The year is BCD bytes 15 and 14, the high digits in byte 15; month is byte 13 and day
            // is byte 12, both BCD.
            int year = ItMisc.ToNum(data, 15, 2);
            int month = ItMisc.ToNum(data, 13, 1);
            int day = ItMisc.ToNum(data, 12, 1);
            // An impossible date gives the start of 2000.
            try
            {
                ret = new DateTime(year, month, day, 0, 0, 0);
            }
            catch (Exception)
            {
                ret = new DateTime(2000, 1, 1, 0, 0, 0);
            }
            return ret;
        }
    }
}
