/*
 * Decodes one ItLuluca history block into a time, a balance, a process type and one-byte line and
 * station codes. For rail entries it also looks up the entry and exit station names in the open
 * Sqlite database. Names stay empty for other types, when db is null, or when no station matches.
 */
using System;

namespace pelvaLio.FeliCa
{
    public struct ItLuluca
    {
        public static ushort SystemCode = 0x04A6;
        public static ushort SeviceCode = 0x00CF;

        private DateTime date; // 日付
        public DateTime Date
        {
            get { return this.date; }
            private set { this.date = value; }
        }
        private int balance; // 金額
        public int Balance
        {
            get { return this.balance; }
            private set { this.balance = value; }
        }
        private ushort inLineCode; // 入場線コード
        public ushort InLineCode
        {
            get { return this.inLineCode; }
            private set { this.inLineCode = value; }
        }
        private ushort inStationCode; // 入場駅コード
        public ushort InStationCode
        {
            get { return this.inStationCode; }
            private set { this.inStationCode = value; }
        }
        private ushort outLineCode; // 出場線コード
        public ushort OutLineCode
        {
            get { return this.outLineCode; }
            private set { this.outLineCode = value; }
        }
        private ushort outStationCode; // 出場駅コード
        public ushort OutStationCode
        {
            get { return this.outStationCode; }
            private set { this.outStationCode = value; }
        }
        private ushort procCode; // 処理種別
        public ushort ProcCode
        {
            get { return this.procCode; }
            private set { this.procCode = value; }
        }
        public string ProcString
        {
            get
            {
                switch (procCode)
                {
                    case 0x0000: return "チャージ";
                    case 0x2000: return "鉄道";
                    case 0x2008: return "バス";
                    default: return String.Empty;
                }
            }
        }

        private string inStationName; // 入場駅名
        public string InStationName
        {
            get { return this.inStationName; }
            set { this.inStationName = value;}
        }

        private string outStationName; // 出場駅名
        public string OutStationName
        {
            get { return this.outStationName; }
            set { this.outStationName = value; }
        }
        public ItLuluca(byte[] data, Sqlite db, int index)
        {
            inStationName = String.Empty;
            outStationName = String.Empty;

            // Date and time are stored as decimal numbers; the 12 bits of bytes 0 and 1 above the
            // low nibble hold month*100+day, so 1205 means month 12, day 5.
            int timedt = ItMisc.ToShort(data, 0) >> 4;
            int month = timedt / 100;
            int day = timedt % 100;
            // The low 12 bits of bytes 1 and 2 hold hour*100+minute, so 1430 gives 14:30; byte 1
            // is shared with the date bits.
            timedt = ItMisc.ToShort(data, 1) & 0x0FFF;
            int hour = timedt / 100;
            int min = timedt % 100;

            try
            {
                // The year is always 2000. An invalid date gives 2000/1/1 0:00, as in ItMisc.ToDate.
                this.date = new DateTime(2000, month, day, hour, min, index);
            }
            catch (Exception)
            {
                this.date = new DateTime(2000, 1, 1, 0, 0, 0);
            }
            this.balance = ItMisc.ToInt(data, 12) & 0x0FFFFFF;

            // Entry codes come from bytes 7 and 8 and exit codes from bytes 3 and 4.
            this.inLineCode = data[7];
            this.inStationCode = data[8];
            this.outLineCode = data[3];
            this.outStationCode = data[4];
            this.procCode = (ushort)ItMisc.ToShort(data, 10);

            // Only process type 0x2000 triggers lookups; bus entries and charges keep empty names.
            if (this.procCode == 0x2000)
            {
                if (db != null)
                {
                    // 鉄道駅の場合
                    StationData stn = db.GetStationName(0x0001, this.inLineCode, this.inStationCode);
                    // Both lookups use area 1; an unmatched code takes its name from a cleared
                    // StationData.
                    this.inStationName = stn.stationName;
                    // 出場駅
                    stn = db.GetStationName(0x0001, this.outLineCode, this.outStationCode);
                    this.outStationName = stn.stationName;
                }
            }
        }
    }

}
