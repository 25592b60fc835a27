/*
 * Turns one 16-byte history record of a Suica-family card into typed fields and, when a station
 * database is given, resolves its codes to station, line and company names. The constructor first
 * gives every field a neutral value, then reads the header bytes. It classifies the record as a
 * sale, a bus use or a train entry/exit, and that class decides which bytes are station codes. The
 * timestamp is built last by SetDate, which needs the sale flag because sale records hold a time
 * of day where train records hold station codes. The static TypeName, ProcName and IoKindName
 * lookups back the matching string properties.
 */
using System;

namespace pelvaLio.FeliCa
{
	/// <summary>
	/// 交通系IC SUICA を表します。
	/// </summary>
	public struct ItSuica
	{
		/// <summary>
		/// IC カードのシステムコードを表します。
		/// </summary>
		public static ushort SystemCode = 0x0003;

		/// <summary>
		/// IC カードのシステムコード (IruCa) を表します。
		/// </summary>
		public static ushort SystemCodeIruca = 0x80DE;

		/// <summary>
		/// IC カードのシステムコード (SAPICA) を表します。
		/// </summary>
		public static ushort SystemCodeSapica = 0x865E;

		/// <summary>
		/// IC カードのシステムコード (PASPY) を表します。
		/// </summary>
		public static ushort SystemCodePaspy = 0x8592;

		/// <summary>
		/// IC カードのサービスコードを表します。
		/// </summary>
		public static ushort SeviceCode = 0x090F;

		/// <summary>
		/// 端末種コードを設定または取得します。
		/// </summary>
		private byte typeCode;

		/// <summary>
		/// 取引処理区分を設定または取得します。
		/// </summary>
		private byte procCode;

		/// <summary>
		/// チャージ区分を設定または取得します。
		/// </summary>
		private byte chargeKind;

		/// <summary>
		/// 入出場区分を設定または取得します。
		/// </summary>
		private byte ioKind;

		/// <summary>
		/// 日付を設定または取得します。
		/// </summary>
		private DateTime date;

		/// <summary>
		/// 入場線区コードを設定または取得します。
		/// </summary>
		private ushort inLineCode;

		/// <summary>
		/// 入場駅順コードを設定または取得します。
		/// </summary>
		private ushort inStationCode;

		/// <summary>
		/// 出場線区コードを設定または取得します。
		/// </summary>
		private ushort outLineCode;

		/// <summary>
		/// 出場駅順コードを設定または取得します。
		/// </summary>
		private ushort outStationCode;

		/// <summary>
		/// 金額を設定または取得します。
		/// </summary>
		private int balance;

		/// <summary>
		/// シリアルナンバーを設定または取得します。
		/// </summary>
		private int serialNo;

		/// <summary>
		/// 地域コードを設定または取得します。
		/// </summary>
		private int region;

		/// <summary>
		/// 入場駅名を設定または取得します。
		/// </summary>
		private string inStationName;

		/// <summary>
		/// 入場線区名を設定または取得します。
		/// </summary>
		private string inLineName;

		/// <summary>
		/// 入場駅会社名を設定または取得します。
		/// </summary>
		private string inCompanyName;

		/// <summary>
		/// 入場駅会社フル名を設定または取得します。
		/// </summary>
		private string inCompanyFullName;

		/// <summary>
		/// 入場駅会社 URL を設定または取得します。
		/// </summary>
		private string inCompanyUrl;

		/// <summary>
		/// 入場駅ナンバーを設定または取得します。
		/// </summary>
		private string inStationNumber;

		/// <summary>
		/// 出場駅名を設定または取得します。
		/// </summary>
		private string outStationName;

		/// <summary>
		/// 出場線区名を設定または取得します。
		/// </summary>
		private string outLineName;

		/// <summary>
		/// 出場駅会社名を設定または取得します。
		/// </summary>
		private string outCompanyName;

		/// <summary>
		/// 出場駅会社フル名を設定または取得します。
		/// </summary>
		private string outCompanyFullName;

		/// <summary>
		/// 出場駅会社 URL を設定または取得します。
		/// </summary>
		private string outCompanyUrl;

		/// <summary>
		/// 出場駅ナンバーを設定または取得します。
		/// </summary>
		private string outStationNumber;

		/// <summary>
		/// 乗車金額を設定または取得します。
		/// </summary>
		private int fare;

		/// <summary>
		/// 物販か取得します。
		/// </summary>
		private bool isSale;

		/// <summary>
		/// 入出場駅の距離を設定または取得します。
		/// </summary>
		private float distance;

		/// <summary>
		/// 入出場駅の方向を設定または取得します。
		/// </summary>
		private float angle;

		/// <summary>
		/// 端末種コードを端末種文字列に変換します。
		/// </summary>
		/// <param name="code">端末種コードを指定します。</param>
		/// <returns>端末種文字列を返します。</returns>
		public static string TypeName(byte code)
		{
			// Several codes share one label: 0x07, 0x08 and 0x12 all give the ticket-machine
			// label. Any code not listed yields string.Empty.
			switch (code)
			{
				case 0x03:
					return "精算機";
				case 0x04:
					return "携帯型端末";
				case 0x05:
					return "車載端末";
				case 0x07:
				case 0x08:
				case 0x12:
					return "券売機";
				case 0x09:
					return "入金機";
				case 0x14:
				case 0x15:
					return "券売機等";
				case 0x16:
					return "改札機";
				case 0x17:
					return "簡易改札機";
				case 0x18:
				case 0x19:
					return "窓口端末";
				case 0x1a:
					return "改札端末";
				case 0x1b:
					return "携帯電話";
				case 0x1c:
					return "乗継精算機";
				case 0x1d:
					return "連絡改札機";
				case 0x1f:
					return "簡易入金機";
				case 0x46:
				case 0x48:
					return "ATM";
				case 0xc7:
					return "物販";
				case 0xc8:
					return "自販機等";
				default: 
					return string.Empty;
			}
		}

		/// <summary>
		/// 処理コードを処理文字列に変換します。
		/// </summary>
		/// <param name="code">処理コードを指定します。</param>
		/// <param name="kind">チャージ区分を指定します。</param>
		/// <returns>処理文字列を返します。</returns>
		public static string ProcName(byte code, byte kind)
		{
			// Only procedure code 0x02 looks at kind; every other code ignores it, and unknown
			// codes give string.Empty.
			switch (code)
			{
				case 0x01:
					return "運賃支払";
				case 0x02:
					// An unlisted charge kind still yields the generic charge label rather than an
					// empty string; kind 0x01, for example, gives チャージ.
					switch (kind)
					{
						case 0x00:
							return "現金チャージ";
						case 0x02:
							return "クレジットチャージ";
						case 0x0b:
							return "PiTaPaチャージ";
						case 0x0d:
							return "オートチャージ";
						case 0x3f:
							return "モバイルSuicaチャージ";
						default:
							return "チャージ";
					}
				case 0x03:
					return "磁気券購入";
				case 0x04:
					return "精算";
				case 0x05:
					return "入場精算";
				case 0x06:
					return "改札窓口処理";
				case 0x07:
					return "新規発行";
				case 0x08:
					return "窓口控除";
				case 0x0d:
				case 0x0f:
					return "バス等";
				case 0x11:
					return "再発行";
				case 0x13:
					return "支払";
				case 0x14:
					return "入場時オートチャージ";
				case 0x15:
					return "出場時オートチャージ";
				case 0x1d:
					return "他ICカード精算";
				case 0x1f:
					return "バスチャージ";
				case 0x23:
					return "バス等企画券購入";
				case 0x46:
					return "物販";
				case 0x48:
					return "特典";
				case 0x49:
					return "入金";
				case 0x4a:
					return "物販取消";
				case 0x4b:
					return "入場物販";
				case 0x84:
					return "他社精算";
				case 0x85:
					return "他社入場精算";
				case 0x99:
					return "現金併用精算";
				case 0xc6:
					return "現金併用物販";
				case 0xcb:
					return "入場現金併用物販";
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// 入出場区分を文字列に変換します。
		/// </summary>
		/// <param name="kind">入出場区分を指定します。</param>
		/// <returns>入出場区分文字列を返します。</returns>
		public static string IoKindName(byte kind)
		{
			// Unknown entry/exit kinds, 0x00 among them, return string.Empty. Codes 0x1d and 0x21
			// share one label.
			switch (kind)
			{
				case 0x01:
					return "入場";
				case 0x02:
					return "入出場";
				case 0x03:
					return "定期入場";
				case 0x04:
					return "定期出場";
				case 0x0e:
					return "窓口出場";
				case 0x0f:
					return "バス等入出場";
				case 0x12:
					return "料金定期入場料金出場";
				case 0x17:
					return "入出場(乗継割引)";
				case 0x1d:
				case 0x21:
					return "入出場(バス等乗継割引)";
				default: 
					return string.Empty;
			}
		}

		/// <summary>
		/// 端末種コードを設定または取得します。
		/// </summary>
		public byte TypeCode
		{
			get
			{
				return this.typeCode;
			}
			private set
			{
				this.typeCode = value;
			}
		}

		/// <summary>
		/// 端末種文字列を取得します。
		/// </summary>
		public string TypeString
		{
			get
			{
				return TypeName(this.typeCode);
			}
		}

		/// <summary>
		/// 処理コードを設定または取得します。
		/// </summary>
		public byte ProcCode
		{
			get
			{
				return this.procCode;
			}
			private set
			{
				this.procCode = value;
			}
		}

		/// <summary>
		/// 処理文字列を取得します。
		/// </summary>
		public string ProcString
		{
			get
			{
				// Passes chargeKind along so that code 0x02 records can name the charge method.
				return ProcName(this.procCode, this.chargeKind);
			}
		}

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
				return IoKindName(this.ioKind);
			}
		}

		/// <summary>
		/// 日付を設定または取得します。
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
		/// 入場地域コードを取得します。
		/// </summary>
		public byte InAreaCode
		{
			get
			{
				// The area codes are bit fields of the low byte held in region: bits 7–6 are the
				// entry area and bits 5–4 the exit area. Since region is at most 0xff, this result
				// is 0–3.
				return (byte)(this.region >> 6);
			}
		}

		/// <summary>
		/// 入場線区コードを設定または取得します。
		/// </summary>
		public ushort InLineCode
		{
			get
			{
				return this.inLineCode;
			}
			private set
			{
				this.inLineCode = value;
			}
		}

		/// <summary>
		/// 入場駅順コードを設定または取得します。
		/// </summary>
		public ushort InStationCode
		{
			get
			{
				return this.inStationCode;
			}
			private set
			{
				this.inStationCode = value;
			}
		}

		/// <summary>
		/// 出場地域コードを取得します。
		/// </summary>
		public byte OutAreaCode
		{
			get
			{
				// The mask after the shift keeps two bits, giving 0–3. Example: region 0x90 (1001
				// 0000) gives entry area 2 and exit area 1.
				return (byte)((this.region >> 4) & 0x03);
			}
		}

		/// <summary>
		/// 出場線区コードを設定または取得します。
		/// </summary>
		public ushort OutLineCode
		{
			get
			{
				return this.outLineCode;
			}
			private set
			{
				this.outLineCode = value;
			}
		}

		/// <summary>
		/// 出場駅順コードを設定または取得します。
		/// </summary>
		public ushort OutStationCode
		{
			get
			{
				return this.outStationCode;
			}
			private set
			{
				this.outStationCode = value;
			}
		}

		/// <summary>
		/// 金額を設定または取得します。
		/// </summary>
		public int Balance
		{
			get
			{
				return this.balance;
			}
			private set
			{
				this.balance = value;
			}
		}

		/// <summary>
		/// シリアルナンバーを設定または取得します。
		/// </summary>
		public int SerialNo
		{
			get
			{
				return this.serialNo;
			}
			private set
			{
				this.serialNo = value;
			}
		}

		/// <summary>
		/// 地域コードを設定または取得します。
		/// </summary>
		public int Region
		{
			get
			{
				return this.region;
			}
			private set
			{
				this.region = value;
			}
		}

		/// <summary>
		/// 入場駅名を設定または取得します。
		/// </summary>
		public string InStationName
		{
			get
			{
				return this.inStationName;
			}
			set
			{
				this.inStationName = value;
			}
		}

		/// <summary>
		/// 入場線区名を設定または取得します。
		/// </summary>
		public string InLineName
		{
			get
			{
				return this.inLineName;
			}
			set
			{
				this.inLineName = value;
			}
		}

		/// <summary>
		/// 入場駅会社名を設定または取得します。
		/// </summary>
		public string InCompanyName
		{
			get
			{
				return this.inCompanyName;
			}
			set
			{
				this.inCompanyName = value;
			}
		}

		/// <summary>
		/// 入場駅会社フル名を設定または取得します。
		/// </summary>
		public string InCompanyFullName
		{
			get
			{
				return inCompanyFullName;
			}
			set
			{
				this.inCompanyFullName = value;
			}
		}

		/// <summary>
		/// 入場駅会社 URL を設定または取得します。
		/// </summary>
		public string InCompanyUrl
		{
			get
			{
				return inCompanyUrl;
			}
			set
			{
				this.inCompanyUrl = value;
			}
		}

		/// <summary>
		/// 入場駅ナンバーを設定または取得します。
		/// </summary>
		public string InStationNumber
		{
			get
			{
				return this.inStationNumber;
			}
			set
			{
				this.inStationNumber = value;
			}
		}

		/// <summary>
		/// 出場駅名を設定または取得します。
		/// </summary>
		public string OutStationName
		{
			get
			{
				return this.outStationName;
			}
			set
			{
				this.outStationName = value;
			}
		}

		/// <summary>
		/// 出場線区名を設定または取得します。
		/// </summary>
		public string OutLineName
		{
			get
			{
				return this.outLineName;
			}
			set
			{
				this.outLineName = value;
			}
		}

		/// <summary>
		/// 出場駅会社名を設定または取得します。
		/// </summary>
		public string OutCompanyName
		{
			get
			{
				return this.outCompanyName;
			}
			set
			{
				this.outCompanyName = value;
			}
		}

		/// <summary>
		/// 出場駅会社フル名を設定または取得します。
		/// </summary>
		public string OutCompanyFullName
		{
			get
			{
				return outCompanyFullName;
			}
			set
			{
				this.outCompanyFullName = value;
			}
		}

		/// <summary>
		/// 出場駅会社 URL を設定または取得します。
		/// </summary>
		public string OutCompanyUrl
		{
			get
			{
				return outCompanyUrl;
			}
			set
			{
				this.outCompanyUrl = value;
			}
		}

		/// <summary>
		/// 出場駅ナンバーを設定または取得します。
		/// </summary>
		public string OutStationNumber
		{
			get
			{
				return this.outStationNumber;
			}
			set
			{
				this.outStationNumber = value;
			}
		}

		/// <summary>
		/// 乗車金額を設定または取得します。
		/// </summary>
		public int Fare
		{
			get
			{
				return this.fare;
			}
			set
			{
				this.fare = value;
			}
		}

		/// <summary>
		/// 物販か設定または取得します。
		/// </summary>
		public bool IsSale
		{
			get
			{
				return this.isSale;
			}
			private set
			{
				this.isSale = value;
			}
		}

		/// <summary>
		/// 入出場駅の距離を設定または取得します。
		/// </summary>
		public float Distance
		{
			get
			{
				return this.distance;
			}
			private set
			{
				this.distance = value;
			}
		}

		/// <summary>
		/// 入出場駅の方向を設定または取得します。
		/// </summary>
		public float Angle
		{
			get
			{
				return this.angle;
			}
			private set
			{
				this.angle = value;
			}
		}

		/// <summary>
		/// IC カードのデータを格納したインスタンスを初期化します。
		/// </summary>
		/// <param name="data">IC カードのデータを指定します。</param>
		/// <param name="db">Suica データ登録駅名検索用の SQLite データベースアクセスクラスを指定します。</param>
		/// <param name="index">同日リストの連番を指定します。</param>
		public ItSuica(byte[] data, Sqlite db, int index)
		{
			// Every field is assigned before any early return and before properties such as
			// InAreaCode are read below. A C# struct constructor must fully assign this before
			// either can happen.
			this.inLineCode = 0;
			this.inStationCode = 0;
			this.outLineCode = 0;
			this.outStationCode = 0;
			this.inStationName = string.Empty;
			this.inLineName = string.Empty;
			this.inCompanyName = string.Empty;
			this.inCompanyFullName = string.Empty;
			this.inCompanyUrl = string.Empty;
			this.inStationNumber = string.Empty;
			this.outStationName = string.Empty;
			this.outLineName = string.Empty;
			this.outCompanyName = string.Empty;
			this.outCompanyFullName = string.Empty;
			this.outCompanyUrl = string.Empty;
			this.outStationNumber = string.Empty;
			this.fare = 0;
			this.isSale = false;
			//デフォルトは現在日時
			this.date = DateTime.Now;
			// distance and angle stay 0 unless a train record is looked up in db, since only that
			// branch passes them by ref to GetDistance.
			this.distance = 0f;
			this.angle = 0f;

			//異常時の処理
			if (data.Length < 16)
			{
				// A record shorter than 16 bytes is reported with zero codes and
				// default(DateTime), which replaces the DateTime.Now set above. It skips every
				// read below that would index past the array.
				this.typeCode = 0;
				this.procCode = 0;
				this.chargeKind = 0;
				this.ioKind = 0;
				this.date = default(DateTime);
				this.balance = 0;
				this.serialNo = 0;
				this.region = 0;

				return;
			}

			// Bytes 0–3 are single-byte codes: terminal type, procedure, charge kind and
			// entry/exit kind.
			this.typeCode = data[0x00];
			this.procCode = data[0x01];
			this.chargeKind = data[0x02];
			this.ioKind = data[0x03];
			// Balance is read with ToShortRev, unlike the ToShort reads used for the date and bus
			// codes.
			this.balance = ItMisc.ToShortRev(data, 0x0a);

			// The 32-bit value at 0x0c is split. The low 8 bits become region and everything above
			// them becomes serialNo. Example: 0x00123456 gives serialNo 0x1234 and region 0x56.
			int tmpVal = ItMisc.ToInt(data, 0x0c);
			this.serialNo = tmpVal >> 8;
			this.region = tmpVal & 0xff;

			// Sale codes are tested first, so a record that also matches a bus code (typeCode 0xc7
			// with procCode 0x0d, say) is treated as a sale. Sale records keep zero station codes
			// and empty names.
			if (this.typeCode == 0xc7 ||
				this.typeCode == 0xc8 ||
				this.procCode == 0x46 ||
				this.procCode == 0x49 ||
				this.procCode == 0x4a ||
				this.procCode == 0x4b ||
				this.procCode == 0xc6 ||
				this.procCode == 0xcb)
			{
				//物販
				this.isSale = true;
			}
			else if (this.typeCode == 0x05 ||
				this.procCode == 0x0d ||
				this.procCode == 0x0f ||
				this.procCode == 0x1f ||
				this.procCode == 0x23)
			{
				//バスなどの出場
				this.inLineCode = 0x00;
				// Bus records hold no entry stop. Only the exit line and stop are read, as 16-bit
				// values at 0x06 and 0x08 rather than single bytes.
				this.inStationCode = 0x00;
				this.outLineCode = (ushort)ItMisc.ToShort(data, 0x06);
				this.outStationCode = (ushort)ItMisc.ToShort(data, 0x08);

				// With db null the names stay empty but the codes are kept. This lookup goes
				// through GetBusName and passes no area code.
				if (db != null)
				{
					StationData aStationData = db.GetBusName(outLineCode, outStationCode);
					this.outStationName = aStationData.stationName;
					this.outLineName = aStationData.lineName;
					this.outCompanyName = aStationData.companyName;
					this.outCompanyFullName = aStationData.companyFullName;
					this.outCompanyUrl = aStationData.companyUrl;
					this.outStationNumber = aStationData.stationNumber;
				}
			}
			else
			{
				//電車の入出場
				this.inLineCode = data[0x06];
				// Train records use one byte each, in bytes 6–9, for entry line, entry station,
				// exit line and exit station.
				this.inStationCode = data[0x07];
				this.outLineCode = data[0x08];
				this.outStationCode = data[0x09];

				if (db != null)
				{
					// The entry lookup uses the entry area bits of region and the exit lookup uses
					// the exit area bits. The same line and station codes can therefore resolve to
					// different stations on each side.
					StationData aStationData = db.GetStationName(this.InAreaCode, this.inLineCode, this.inStationCode);
					this.inStationName = aStationData.stationName;
					this.inLineName = aStationData.lineName;
					this.inCompanyName = aStationData.companyName;
					this.inCompanyFullName = aStationData.companyFullName;
					this.inCompanyUrl = aStationData.companyUrl;
					this.inStationNumber = aStationData.stationNumber;
					StationData bStationData = db.GetStationName(this.OutAreaCode, this.outLineCode, this.outStationCode);
					this.outStationName = bStationData.stationName;
					this.outLineName = bStationData.lineName;
					this.outCompanyName = bStationData.companyName;
					this.outCompanyFullName = bStationData.companyFullName;
					this.outCompanyUrl = bStationData.companyUrl;
					this.outStationNumber = bStationData.stationNumber;
					// Distance and angle are computed from the latitude and longitude of the two
					// looked-up stations and written straight into the fields through ref.
					ItMisc.GetDistance(aStationData.latitude, aStationData.longitude, bStationData.latitude, bStationData.longitude, ref this.distance, ref this.angle);
				}
			}

			//日付の処理
			this.date = SetDate(data, index, this.isSale);
		}

		/// <summary>
		/// 乗車日時を設定します。
		/// </summary>
		/// <param name="data">利用履歴を指定します。</param>
		/// <param name="index">同日リストの連番を指定します。</param>
		/// <param name="isSale">物販かを指定します。</param>
		/// <returns>乗車日時を返します。</returns>
		private static DateTime SetDate(byte[] data, int index, bool isSale)
		{
			// Both words are read for every record, but hm is used only for sales. In train and
			// bus records bytes 6–7 are station codes, so their time stays at midnight.
			ushort yd = (ushort)ItMisc.ToShort(data, 0x04);
			ushort hm = (ushort)ItMisc.ToShort(data, 0x06);
			// The time word packs the hour in its top 5 bits and the minutes in the next 6.
			// Example: hm = (14 << 11) | (25 << 5) = 29472 gives 14:25.
			int hours = isSale ? hm >> 11 : 0;
			int minutes = isSale ? ((hm >> 5) & 0x3f) : 0;
			try
			{
				// The date word packs the year offset from 2000 in bits 15–9, the month in bits
				// 8–5 and the day in bits 4–0. For example, (yd >> 5) & 0xf = 4 and yd & 0x1f = 15
				// give month 4, day 15. index, the position in the same-day list, becomes the
				// seconds value, so records sharing a date get distinct times.
				return new DateTime(2000 + (yd >> 9), (yd >> 5) & 0xf, (yd & 0x1f), hours, minutes, index);
			}
			catch (Exception)
			{
				// A zero month or day, an hour above 23, or an index above 59 makes the
				// constructor throw and ends here with 2000-01-01 00:00:00.
				return new DateTime(2000, 1, 1, 0, 0, 0);
			}
		}
	}
}
