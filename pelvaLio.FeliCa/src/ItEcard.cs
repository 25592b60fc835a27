/*
 * Turns one history block into a usage time, a balance and entry and exit station codes, reading
 * fixed byte positions big-endian through ItMisc. The static codes give the system and service a
 * reader should query, with separate values for the mobile form. Each block needs at least 16
 * bytes.
 */
using System;

namespace pelvaLio.FeliCa
{
    public struct ItEcard
    {
        public static ushort SystemCode = 0x80E0;
        public static ushort SystemCodeMobile = 0xFE00;
        public static ushort SeviceCode = 0x000F;
        public static ushort SeviceCodeMobile = 0x450F;

        private DateTime date; // 利用日時
        public DateTime Date
        {
            get { return this.date; }
            private set {this.date = value;}
        }
        private int balance; // 残高
        public int Balance
        {
            get { return this.balance; }
            private set {this.balance = value;}
        }
        private ushort inStation; // 入場駅
        public ushort InStation
        {
            get { return this.inStation; }
            private set {this.inStation = value;}
        }
        private ushort outStation; // 出場駅
        public ushort OutStation
        {
            get { return this.outStation; }
            private set {this.outStation = value;}
        }

        // コンストラクタ
        public ItEcard(byte[] data, int index)
        {
            // Byte 2 counts ten-minute steps; a value of 87 gives 870 minutes, which is split
            // below into 14 h and 30 min.
            int time = data[2] * 10; // 10分単位で取得されるので10倍する
            // The caller's index becomes the seconds field, so it must be 0 to 59, or ToDate
            // returns its fallback at the start of 2000.
            this.date = ItMisc.ToDate(
                (ushort)ItMisc.ToShort(data, 0),    // 日付
                time / 60,                   // 時
                time % 60,                   // 分
                index);
            // Bytes 12 to 15 form the balance as one big-endian 32-bit value.
            this.balance = ItMisc.ToInt(data, 12);
            this.inStation = (ushort)ItMisc.ToShort(data, 6);
            this.outStation = (ushort)ItMisc.ToShort(data, 8);
        }
    }

}
