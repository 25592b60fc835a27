/*
 * Decodes one ItBasca history block into a usage time, an amount, a balance and entry and exit
 * stop codes. The time field can sit in one of two bit positions, chosen by a marker value, and
 * ItMisc builds the DateTime.
 */
using System;

namespace pelvaLio.FeliCa
{
    public struct ItBasca
    {
        public static ushort SystemCode = 0x8042;
        public static ushort SeviceCode = 0x898F;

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
        private int inStation; // 入場駅
        public int InStation
        {
            get { return this.inStation; }
            private set { this.inStation = value; }
        }
        private int outStation; // 出場駅
        public int OutStation
        {
            get { return this.outStation; }
            private set { this.outStation = value; }
        }

        // コンストラクタ
        public ItBasca(byte[] data, int index)
        {
            // The time is normally the low 12 bits of bytes 3 and 4, 6 bits of hour then 6 of
            // minute; for example 0x029E gives 10 h 30 min.
            int timedt = ItMisc.ToShort(data, 3) & 0x0FFF;
            // The value 0x07FF selects the other position: the 12 bits of bytes 2 and 3 above the
            // low nibble.
            if (timedt == 0x07FF) {
                timedt = ItMisc.ToShort(data, 2) >> 4;
            }
            this.date = ItMisc.ToDate(
                (ushort)ItMisc.ToShort(data, 0),    // 日付
                timedt >> 6,                // 時
                timedt & 0x3F,              // 分
                index);
            // Amount and balance are 24-bit: the top byte of each 4-byte read is masked off,
            // leaving bytes 10 to 12 and 13 to 15.
            this.money = ItMisc.ToInt(data, 9) & 0x00FFFFFF;
            this.balance = ItMisc.ToInt(data, 12) & 0x00FFFFFF;
            this.inStation = ItMisc.ToShort(data, 6);
            this.outStation = ItMisc.ToShort(data, 8);
        }
    }

}
