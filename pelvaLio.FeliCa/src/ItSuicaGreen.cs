/*
 * Turns a 16-byte green-car ticket record into departure, arrival and purchase station codes, an
 * expiry timestamp, a fee, a purchase timestamp and a seat code, and can resolve the three
 * stations to names through the database. Fields start at neutral values, so a short record comes
 * back with zero codes, empty names and default(DateTime). Both timestamps share the date word at
 * 0x04 and differ only in the time word. Each is decoded by the private SetDate.
 */
using System;

namespace pelvaLio.FeliCa
{
	/// <summary>
	/// 交通系IC SUICA のグリーン券情報を表します。
	/// </summary>
	public struct ItSuicaGreen
	{
		/// <summary>
		/// IC カードのシステムコードを表します。
		/// </summary>
		public static ushort SystemCode = 0x0003;

		/// <summary>
		/// IC カードのサービスコードを表します。
		/// </summary>
		public static ushort SeviceCode = 0x184B;

		/// <summary>
		/// 発駅の線区コードを設定または取得します。
		/// </summary>
		private ushort depLineCode;

		/// <summary>
		/// 発駅の駅順コードを設定または取得します。
		/// </summary>
		private ushort depStationCode;

		/// <summary>
		/// 着駅の線区コードを設定または取得します。
		/// </summary>
		private ushort arvLineCode;

		/// <summary>
		/// 着駅の駅順コードを設定または取得します。
		/// </summary>
		private ushort arvStationCode;

		/// <summary>
		/// 有効期限切れの年月を設定または取得します。
		/// </summary>
		private DateTime validDate;

		/// <summary>
		/// グリーン料金を設定または取得します。
		/// </summary>
		private int money;

		/// <summary>
		/// グリーン券を購入した駅の線区コードを設定または取得します。
		/// </summary>
		private ushort wicLineCode;

		/// <summary>
		/// グリーン券を購入した駅の駅順コードを設定または取得します。
		/// </summary>
		private ushort wicStationCode;

		/// <summary>
		/// グリーン券を購入した日時を設定または取得します。
		/// </summary>
		private DateTime wicTime;

		/// <summary>
		/// 座席の有無を設定または取得します。
		/// </summary>
		private byte seat;

		/// <summary>
		/// 発駅名を設定または取得します。
		/// </summary>
		private string depStationName;

		/// <summary>
		/// 着駅名を設定または取得します。
		/// </summary>
		private string arvStationName;

		/// <summary>
		/// グリーン券を購入した駅名を設定または取得します。
		/// </summary>
		private string wicStationName;

		/// <summary>
		/// 発駅の線区コードを設定または取得します。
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
		/// 発駅の駅順コードを設定または取得します。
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
		/// 着駅の線区コードを設定または取得します。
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
		/// 着駅の駅順コードを設定または取得します。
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
		/// 有効期限切れの年月を設定または取得します。
		/// </summary>
		public DateTime ValidDate
		{
			get
			{
				return this.validDate;
			}
			private set
			{
				this.validDate = value;
			}
		}

		/// <summary>
		/// グリーン料金を設定または取得します。
		/// </summary>
		public int Money
		{
			get
			{
				return money;
			}
			private set
			{
				this.money = value;
			}
		}

		/// <summary>
		/// グリーン券を購入した駅の線区コードを設定または取得します。
		/// </summary>
		public ushort WicLineCode
		{
			get
			{
				return this.wicLineCode;
			}
			private set
			{
				this.wicLineCode = value;
			}
		}

		/// <summary>
		/// グリーン券を購入した駅の駅順コードを設定または取得します。
		/// </summary>
		public ushort WicStationCode
		{
			get
			{
				return this.wicStationCode;
			}
			private set
			{
				this.wicStationCode = value;
			}
		}

		/// <summary>
		/// グリーン券を購入した日時を設定または取得します。
		/// </summary>
		public DateTime WicTime
		{
			get
			{
				return this.wicTime;
			}
			private set
			{
				this.wicTime = value;
			}
		}

		/// <summary>
		/// 座席の有無を設定または取得します。
		/// </summary>
		public bool IsSeat
		{
			get
			{
				// Only the masked value 0x03 counts as having a seat; any other value of the low
				// five bits reads as false.
				return this.seat == 0x03;
			}
		}

		/// <summary>
		/// 発駅名を設定または取得します。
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
		/// グリーン券を購入した駅名を設定または取得します。
		/// </summary>
		public string WicStationName
		{
			get
			{
				return this.wicStationName;
			}
			set
			{
				this.wicStationName = value;
			}
		}

		/// <summary>
		/// グリーン券のデータを格納したインスタンスを初期化します。
		/// </summary>
		/// <param name="data">IC カードのデータを指定します。</param>
		/// <param name="db">Suica データ登録駅名検索用の SQLite データベースアクセスクラスを指定します。</param>
		public ItSuicaGreen(byte[] data, Sqlite db)
		{
			this.depLineCode = 0;
			this.depStationCode = 0;
			this.arvLineCode = 0;
			this.arvStationCode = 0;
			this.validDate = default(DateTime);
			this.money = 0;
			this.wicLineCode = 0;
			this.wicStationCode = 0;
			this.wicTime = default(DateTime);
			this.seat = 0;
			this.depStationName = string.Empty;
			this.arvStationName = string.Empty;
			this.wicStationName = string.Empty;

			//異常時の処理
			if (data.Length < 16)
			{
				// Records under 16 bytes stop here, before any index past the end is read, and
				// keep the defaults set above.
				return;
			}

        	// Station codes here are single bytes, widened to ushort.
        	this.depLineCode = data[0x00];
			this.depStationCode = data[0x01];
			this.arvLineCode = data[0x02];
			this.arvStationCode = data[0x03];
			// Expiry uses the date word at 0x04 with the time word at 0x06. The purchase time
			// below reuses the same date word with the time word at 0x0e, so unless one of them
			// falls back, both share a date.
			this.validDate = SetDate((ushort)ItMisc.ToShort(data, 0x04), (ushort)ItMisc.ToShort(data, 0x06));
			// The fee byte counts units of 10, so 0x64 (100) gives 1000. Being one byte, it
			// reaches at most 2550.
			this.money = data[0x09] * 10;
			this.wicLineCode = data[0x0c];
			this.wicStationCode = data[0x0d];
			this.wicTime = SetDate((ushort)ItMisc.ToShort(data, 0x04), (ushort)ItMisc.ToShort(data, 0x0e));
			// Only the low five bits of byte 0x0f are kept as the seat code.
			this.seat = (byte)(data[0x0f] & 0x1f);

			if (db != null)
			{
				// All three lookups pass area 0 and keep only the station name. ItSuica, by
				// contrast, takes the area from the region bits.
				StationData aStationData = db.GetStationName(0, this.depLineCode, this.depStationCode);
				this.depStationName = aStationData.stationName;
				StationData bStationData = db.GetStationName(0, this.arvLineCode, this.arvStationCode);
				this.arvStationName = bStationData.stationName;
				StationData wStationData = db.GetStationName(0, this.wicLineCode, this.wicStationCode);
				this.wicStationName = wStationData.stationName;
			}
		}

		/// <summary>
		/// 日時を設定します。
		/// </summary>
		/// <param name="dateNum">日付を指定します。</param>
		/// <param name="timeNum">時刻を指定します。</param>
		/// <returns>利用日時を返します。</returns>
		private static DateTime SetDate(ushort dateNum, ushort timeNum)
		{
			try
			{
				// Date bits: year offset in 15–9, month in 8–5, day in 4–0. Time bits: hour in
				// 15–11 and minute in 10–5, with seconds fixed at 0. Example: timeNum (9 << 11) |
				// (30 << 5) = 19392 gives 09:30.
				return new DateTime(2000 + (dateNum >> 9), (dateNum >> 5) & 0x0f, dateNum & 0x1f, timeNum >> 11, (timeNum >> 5) & 0x3f, 0);
			}
			catch (Exception)
			{
				// A zero month or day, an hour above 23 or a minute above 59 makes DateTime throw,
				// and the result is 2000-01-01 00:00:00.
				return new DateTime(2000, 1, 1, 0, 0, 0);
			}
		}
	}
}
