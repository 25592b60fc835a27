using System;

namespace pelvaLio.FeliCa
{
	/// <summary>
	/// 交通系IC SUICA の入出場記録を表します。
	/// </summary>
	public struct ItSuicaIO
	{
		/// <summary>
		/// IC カードのシステムコードを表します。
		/// </summary>
		public static ushort SystemCode = 0x0003;

		/// <summary>
		/// IC カードのサービスコードを表します。
		/// </summary>
		public static ushort SeviceCode = 0x108F;

		/// <summary>
		/// IC カードのサービスコードを表します。
		/// </summary>
		public static ushort SeviceCodeKind = 0x008B;

		/// <summary>
		/// 入出場区分を設定または取得します。
		/// </summary>
		private byte ioKind;

		/// <summary>
		/// 線区コードを設定または取得します。
		/// </summary>
		private ushort lineCode;

		/// <summary>
		/// 駅順コードを設定または取得します。
		/// </summary>
		private ushort stationCode;

		/// <summary>
		/// 日時を設定または取得します。
		/// </summary>
		private DateTime date;

		/// <summary>
		/// 金額を設定または取得します。
		/// </summary>
		private int money;

		/// <summary>
		/// 駅名を設定または取得します。
		/// </summary>
		private string stationName;

		/// <summary>
		/// 線区名を設定または取得します。
		/// </summary>
		private string lineName;

		/// <summary>
		/// 会社名を設定または取得します。
		/// </summary>
		private string companyName;

		/// <summary>
		/// 会社フル名を設定または取得します。
		/// </summary>
		private string companyFullName;

		/// <summary>
		/// 会社 URL を設定または取得します。
		/// </summary>
		private string companyUrl;

		/// <summary>
		/// 駅ナンバーを設定または取得します。
		/// </summary>
		private string stationNumber;

		/// <summary>
		/// 入出場区分を設定または取得します。
		/// </summary>
		public byte IoKind
		{
			get
			{
				return this.ioKind;
			}
			private set
			{
				this.ioKind = value;
			}
		}

		/// <summary>
		/// 入出場区分文字列を取得します。
		/// </summary>
		public string IoKindString
		{
			get
			{
				switch (this.ioKind)
				{
					case 0x00:
					case 0x01:
						return "精算";
					case 0x20:
						return "出場";
					case 0x21:
						return "窓口出場";
					case 0x22:
						return "出場";
					case 0x40:
						return "定期出場";
					case 0x80:
						return "均一区間";
					case 0xa0:
					case 0xa2:
						return "入場";
					case 0xc0:
						return "定期入場";
					default:
						return string.Empty;
				}
			}
		}

		/// <summary>
		/// 線区コードを設定または取得します。
		/// </summary>
		public ushort LineCode
		{
			get
			{
				return this.lineCode;
			}
			private set
			{
				this.lineCode = value;
			}
		}

		/// <summary>
		/// 駅順コードを設定または取得します。
		/// </summary>
		public ushort StationCode
		{
			get
			{
				return this.stationCode;
			}
			private set
			{
				this.stationCode = value;
			}
		}

		/// <summary>
		/// 日時を設定または取得します。
		/// </summary>
		public DateTime Date
		{
			get
			{
				return this.date;
			}
			private set
			{
				this.date = value;
			}
		}

		/// <summary>
		/// 金額を設定または取得します。
		/// </summary>
		public int Money
		{
			get
			{
				return this.money;
			}
			private set
			{
				this.money = value;
			}
		}

		/// <summary>
		/// 駅名を設定または取得します。
		/// </summary>
		public string StationName
		{
			get
			{
				return this.stationName;
			}
			set
			{
				this.stationName = value;
			}
		}

		/// <summary>
		/// 線区名を設定または取得します。
		/// </summary>
		public string LineName
		{
			get
			{
				return this.lineName;
			}
			set
			{
				this.lineName = value;
			}
		}

		/// <summary>
		/// 会社名を設定または取得します。
		/// </summary>
		public string CompanyName
		{
			get
			{
				return this.companyName;
			}
			set
			{
				this.companyName = value;
			}
		}

		/// <summary>
		/// 会社フル名を設定または取得します。
		/// </summary>
		public string CompanyFullName
		{
			get
			{
				return this.companyFullName;
			}
			set
			{
				this.companyFullName = value;
			}
		}

		/// <summary>
		/// 会社 URL を設定または取得します。
		/// </summary>
		public string CompanyUrl
		{
			get
			{
				return this.companyUrl;
			}
			set
			{
				this.companyUrl = value;
			}
		}

		/// <summary>
		/// 駅ナンバーを設定または取得します。
		/// </summary>
		public string StationNumber
		{
			get
			{
				return this.stationNumber;
			}
			set
			{
				this.stationNumber = value;
			}
		}

		/// <summary>
		/// IC カードのデータを格納したインスタンスを初期化します。
		/// </summary>
		/// <param name="data">IC カードのデータを指定します。</param>
		/// <param name="db">Suica データ登録駅名検索用の SQLite データベースアクセスクラスを指定します。</param>
		/// <param name="areaCode">日本の地域区分コードを指定します。</param>
		public ItSuicaIO(byte[] data, Sqlite db, ushort areaCode)
		{
			this.ioKind = 0;
			this.lineCode = 0;
			this.stationCode = 0;
			this.date = default(DateTime);
			this.money = 0;
			this.stationName = string.Empty;
			this.lineName = string.Empty;
			this.companyName = string.Empty;
			this.companyFullName = string.Empty;
			this.companyUrl = string.Empty;
			this.stationNumber = string.Empty;

			//異常時の処理
			if (data.Length < 16)
			{
				return;
			}

			this.ioKind = data[0x00];
			this.lineCode = data[0x02];
			this.stationCode = data[0x03];
			this.date = SetDate(data);
			this.money = ItMisc.ToShortRev(data, 0x0a);

			if (db != null)
			{
				StationData aStationData = db.GetStationName(areaCode, this.lineCode, this.stationCode);
				this.stationName = aStationData.stationName;
				this.lineName = aStationData.lineName;
				this.companyName = aStationData.companyName;
				this.companyFullName = aStationData.companyFullName;
				this.companyUrl = aStationData.companyUrl;
				this.stationNumber = aStationData.stationNumber;
			}
		}

		/// <summary>
		/// 日時を設定します。
		/// </summary>
		/// <param name="data">入場記録を指定します。</param>
		/// <returns>利用日時を返します。</returns>
		private static DateTime SetDate(byte[] data)
		{
			short ymd = ItMisc.ToShort(data, 0x06);
			try
			{
				return new DateTime(2000 + (ymd >> 9), (ymd >> 5) & 0x0f, ymd & 0x1f, ItMisc.ToNum(data, 0x08, 1), ItMisc.ToNum(data, 0x09, 1), 0);
			}
			catch (Exception)
			{
				return new DateTime(2000, 1, 1, 0, 0, 0);
			}
		}
	}
}
