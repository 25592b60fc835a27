/*
 * Turns a limited-express ticket stored across seven blocks into one value. Block 0 supplies the
 * ticket number and the issue and travel dates, block 5 the departure and arrival station codes,
 * and blocks 1–2 the train name as Shift_JIS text. Every field starts empty or default, and the
 * constructor returns with those values when fewer than seven blocks are given or block 0 begins
 * with zero. Station names are filled only when a database is passed.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace pelvaLio.FeliCa
{
	/// <summary>
	/// 交通系IC SUICA の特急券発券情報を表します。
	/// </summary>
	public struct ItSuicaTicket
	{
		/// <summary>
		/// IC カードのシステムコードを表します。
		/// </summary>
		public static ushort SystemCode = 0x0003;

		/// <summary>
		/// IC カードのサービスコードを表します。
		/// </summary>
		public static ushort SeviceCode = 0x194B;

		/// <summary>
		/// 券片番号を設定または取得します。
		/// </summary>
		private string ticketNo;

		/// <summary>
		/// 発行日を設定または取得します。
		/// </summary>
		private DateTime buyDate;

		/// <summary>
		/// 乗車予定日を設定または取得します。
		/// </summary>
		private DateTime takeDate;

		/// <summary>
		/// 出発線区コードを設定または取得します。
		/// </summary>
		private ushort depLineCode;

		/// <summary>
		/// 出発駅順コードを設定または取得します。
		/// </summary>
		private ushort depStationCode;

		/// <summary>
		/// 着駅線区コードを設定または取得します。
		/// </summary>
		private ushort arvLineCode;

		/// <summary>
		/// 着駅駅順コードを設定または取得します。
		/// </summary>
		private ushort arvStationCode;

		/// <summary>
		/// 出発駅名を設定または取得します。
		/// </summary>
		private string depStationName;

		/// <summary>
		/// 着駅名を設定または取得します。
		/// </summary>
		private string arvStationName;

		/// <summary>
		/// 列車名を設定または取得します。
		/// </summary>
		private string trainName;

		/// <summary>
		/// 券片番号を設定または取得します。
		/// </summary>
		public string TicketNo
		{
			get
			{
				return this.ticketNo;
			}
			private set
			{
				this.ticketNo = value;
			}
		}

		/// <summary>
		/// 発行日を設定または取得します。
		/// </summary>
		public DateTime BuyDate
		{
			get
			{
				return this.buyDate;
			}
			private set
			{
				this.buyDate = value;
			}
		}

		/// <summary>
		/// 乗車予定日を設定または取得します。
		/// </summary>
		public DateTime TakeDate
		{
			get
			{
				return this.takeDate;
			}
			private set
			{
				this.takeDate = value;
			}
		}

		/// <summary>
		/// 出発線区コードを設定または取得します。
		/// </summary>
		public ushort DepLineCode
		{
			get
			{
				return this.depLineCode;
			}
			private set
			{
				this.depLineCode = value;
			}
		}

		/// <summary>
		/// 出発駅順コードを設定または取得します。
		/// </summary>
		public ushort DepStationCode
		{
			get
			{
				return this.depStationCode;
			}
			private set
			{
				this.depStationCode = value;
			}
		}

		/// <summary>
		/// 着駅線区コードを設定または取得します。
		/// </summary>
		public ushort ArvLineCode
		{
			get
			{
				return this.arvLineCode;
			}
			private set
			{
				this.arvLineCode = value;
			}
		}

		/// <summary>
		/// 着駅駅順コードを設定または取得します。
		/// </summary>
		public ushort ArvStationCode
		{
			get
			{
				return this.arvStationCode;
			}
			private set
			{
				this.arvStationCode = value;
			}
		}

		/// <summary>
		/// 出発駅名を設定または取得します。
		/// </summary>
		public string DepStationName
		{
			get
			{
				return this.depStationName;
			}
			set
			{
				this.depStationName = value;
			}
		}

		/// <summary>
		/// 着駅名を設定または取得します。
		/// </summary>
		public string ArvStationName
		{
			get
			{
				return this.arvStationName;
			}
			set
			{
				this.arvStationName = value;
			}
		}

		/// <summary>
		/// 列車名を設定または取得します。
		/// </summary>
		public string TrainName
		{
			get
			{
				return this.trainName;
			}
			set
			{
				this.trainName = value;
			}
		}

		/// <summary>
		/// 特急券のデータを格納したインスタンスを初期化します。
		/// </summary>
		/// <param name="data">IC カードのデータを指定します。</param>
		/// <param name="db">Suica データ登録駅名検索用の SQLite データベースアクセスクラスを指定します。</param>
		public ItSuicaTicket(List<byte[]> data, Sqlite db)
		{
			this.ticketNo = string.Empty;
			this.buyDate = default(DateTime);
			this.takeDate = default(DateTime);
			this.depLineCode = 0;
			this.depStationCode = 0;
			this.arvLineCode = 0;
			this.arvStationCode = 0;
			this.depStationName = string.Empty;
			this.arvStationName = string.Empty;
			this.trainName = string.Empty;

			//異常時の処理
			if (data.Count < 7)
			{
				// A list with fewer than seven entries returns here, before data[5] could be
				// indexed past the end.
				return;
			}

			byte[] block0 = data[0];
			// A zero first byte in block 0 is treated as no ticket, and every field keeps its
			// default.
			if (block0[0] == 0)
			{
				return;
			}
			DateTime baseDate = ItMisc.ToDate((ushort)ItMisc.ToShort(block0, 0x00), 0, 0, 0);
			// The serial is read with ToNumRev from three bytes at 0x02 and padded to at least six
			// digits by D6: 42 gives "000042". The ticket number is the eight-digit base date
			// followed by these digits; values above 999999 add more digits.
			int index = ItMisc.ToNumRev(block0, 0x02, 3);
			this.ticketNo = baseDate.ToString("yyyyMMdd") + index.ToString("D6");
			// The issue and travel dates are the date words at 0x0b and 0x0d, passed to
			// ItMisc.ToDate with zero time and index, as the base date is.
			this.buyDate = ItMisc.ToDate((ushort)ItMisc.ToShort(block0, 0x0b), 0, 0, 0);
			this.takeDate = ItMisc.ToDate((ushort)ItMisc.ToShort(block0, 0x0d), 0, 0, 0);

			byte[] block5 = data[5];
			this.depLineCode = block5[0x00];
			this.depStationCode = block5[0x01];
			this.arvLineCode = block5[0x02];
			this.arvStationCode = block5[0x03];

			// Both lookups pass area 0 and keep only the station name; line and company names are
			// not stored here.
			if (db != null)
			{
				StationData dStationData = db.GetStationName(0, this.depLineCode, this.depStationCode);
				this.depStationName = dStationData.stationName;
				StationData aStationData = db.GetStationName(0, this.arvLineCode, this.arvStationCode);
				this.arvStationName = aStationData.stationName;
			}

			byte[] block1 = data[1];
			byte[] block2 = data[2];

			// The name spans 22 bytes: all 16 of block 1 followed by the first 6 of block 2.
			byte[] name = new byte[22];
			Array.Copy(block1, name, 16);
			Array.Copy(block2, 0x00, name, 16, 6);

			// Encoding.GetEncoding must find a Shift_JIS code page at runtime; where none is
			// available, the call throws.
			Encoding enc = Encoding.GetEncoding("shift-jis");
			// Only full-width spaces (U+3000) are trimmed from both ends; any other padding
			// decoded from the blocks stays in the string.
			this.trainName = enc.GetString(name).Trim(new char[] { '　' });
		}
	}
}
