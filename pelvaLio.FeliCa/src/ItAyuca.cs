using System;

namespace pelvaLio.FeliCa
{
	/// <summary>
	/// 交通系IC ayuca を表します。
	/// </summary>
	public struct ItAyuca
	{
		/// <summary>
		/// IC カードのシステムコードを表します。
		/// </summary>
		public static ushort SystemCode = 0x83EE;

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
		/// チャージ金額を設定または取得します。
		/// </summary>
		private int charge;

		/// <summary>
		/// 残額を設定または取得します。
		/// </summary>
		private int balance;

		/// <summary>
		/// 入場駅を設定または取得します。
		/// </summary>
		private int inStation;

		/// <summary>
		/// 出場駅を設定または取得します。
		/// </summary>
		private int outStation;

		/// <summary>
		/// ポイントを設定または取得します。
		/// </summary>
		private float point;

		/// <summary>
		/// 乗り継ぎ数を設定または取得します。
		/// </summary>
		private byte transfer;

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
		/// チャージ金額を設定または取得します。
		/// </summary>
		public int Charge
		{
			get
			{
				return this.charge;
			}
			private set
			{
				this.charge = value;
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
		/// 入場駅を設定または取得します。
		/// </summary>
		public int InStation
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
		public int OutStation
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
		/// ポイントを設定または取得します。
		/// </summary>
		public float Point
		{
			get
			{
				return this.point;
			}
			private set
			{
				this.point = value;
			}
		}

		/// <summary>
		/// 乗り継ぎ数を設定または取得します。
		/// </summary>
		public byte Transfer
		{
			get
			{
				return this.transfer;
			}
			private set
			{
				this.transfer = value;
			}
		}

		/// <summary>
		/// IC カードのデータを格納したインスタンスを初期化します。
		/// </summary>
		/// <param name="data">利用履歴のデータを指定します。</param>
		/// <param name="index">同日リストの連番を指定します。</param>
		public ItAyuca(byte[] data, int index)
		{
			int dhm = ItMisc.ToShort(data, 0x02) >> 4;
			this.date = ItMisc.ToDate((ushort)ItMisc.ToShort(data, 0x00), dhm >> 6, dhm & 0x03f, index);
			short act = (short)(data[0x08] & 0x0f);
			if (act == 0x03)
			{
				this.money = ItMisc.ToShort(data, 0x09);
				this.charge = 0;
			}
			else
			{
				this.money = 0;
				this.charge = ItMisc.ToShort(data, 0x09);
			}
			this.balance = ItMisc.ToShort(data, 0x0b);
			this.inStation = ItMisc.ToShort(data, 0x04);
			this.outStation = ItMisc.ToShort(data, 0x06);
			this.point = ((ItMisc.ToInt(data, 0x0c) & 0xffffff) >> 4) / 10f;
			this.transfer = (byte)(data[0x03] & 0x0f);
		}
	}
}
