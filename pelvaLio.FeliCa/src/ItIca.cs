using System;

namespace pelvaLio.FeliCa
{
	/// <summary>
	/// 交通系IC ICa を表します。
	/// </summary>
	public struct ItIca
	{
		/// <summary>
		/// IC カードのシステムコードを表します。
		/// </summary>
		public static ushort SystemCode = 0x80EF;

		/// <summary>
		/// IC カードのサービスコードを表します。
		/// </summary>
		public static ushort SeviceCode = 0x898F;

		/// <summary>
		/// 日付を設定または取得します。
		/// </summary>
		private DateTime date;

		/// <summary>
		/// 取引金額を設定または取得します。
		/// </summary>
		private int money;

		/// <summary>
		/// 残額を設定または取得します。
		/// </summary>
		private int balance;

		/// <summary>
		/// 会社コードを設定または取得します。
		/// </summary>
		private short company;

		/// <summary>
		/// システムタイプを設定または取得します。
		/// </summary>
		private short system;

		/// <summary>
		/// 入場駅を設定または取得します。
		/// </summary>
		private byte inStation;

		/// <summary>
		/// 出場駅を設定または取得します。
		/// </summary>
		private byte outStation;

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
		/// 取引金額を設定または取得します。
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
		/// 残額を設定または取得します。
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
		/// 会社コードを設定または取得します。
		/// </summary>
		public short Company
		{
			get
			{
				return this.company;
			}
			private set
			{
				this.company = value;
			}
		}

		/// <summary>
		/// システムタイプを設定または取得します。
		/// </summary>
		public short System
		{
			get
			{
				return this.system;
			}
			private set
			{
				this.system = value;
			}
		}

		/// <summary>
		/// 入場駅を設定または取得します。
		/// </summary>
		public byte InStation
		{
			get
			{
				return this.inStation;
			}
			private set
			{
				this.inStation = value;
			}
		}

		/// <summary>
		/// 出場駅を設定または取得します。
		/// </summary>
		public byte OutStation
		{
			get
			{
				return this.outStation;
			}
			private set
			{
				this.outStation = value;
			}
		}

		/// <summary>
		/// 会社コードを文字列で取得します。
		/// </summary>
		public string CompanyString
		{
			get
			{
				switch (this.company)
				{
					case 0x01:
						return "北陸鉄道";
					case 0x04:
						return "金沢中央バス";
					case 0x05:
						return "加賀白山バス";
					case 0x06:
						return "ほくてつバス";
					default:
						return string.Empty;
				}
			}
		}

		/// <summary>
		/// IC カードのデータを格納したインスタンスを初期化します。
		/// </summary>
		/// <param name="data">利用履歴のデータを指定します。</param>
		/// <param name="index">同日リストの連番を指定します。</param>
		public ItIca(byte[] data, int index)
		{
			int time = data[0x02] * 10;
			this.date = ItMisc.ToDate((ushort)ItMisc.ToShort(data, 0x00), time / 60, time % 60, index);
			short money = ItMisc.ToShort(data, 0x0b);
			int minus = 0xf000;
			this.money = (money & 0x0800) == 0 ? (money & 0x0fff) * 10 : (money | (short)minus) * 10;
			this.balance = ItMisc.ToShort(data, 0x0d);
			this.company = (short)(money >> 12);
			this.system = ItMisc.ToShort(data, 0x06);
			this.inStation = data[0x08];
			this.outStation = data[0x09];
		}
	}
}
