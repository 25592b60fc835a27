using System;

namespace pelvaLio.FeliCa
{
	/// <summary>
	/// 交通系IC ラピカ を表します。
	/// </summary>
	public struct ItRapica
	{
		/// <summary>
		/// IC カードのシステムコードを表します。
		/// </summary>
		public static ushort SystemCode = 0x8194;

		/// <summary>
		/// IC カードのサービスコードを表します。
		/// </summary>
		public static ushort SeviceCode = 0x008f;

		/// <summary>
		/// 日付を設定または取得します。
		/// </summary>
		private DateTime date;

		/// <summary>
		/// 金額を設定または取得します。
		/// </summary>
		private int balance;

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
		/// IC カードのデータを格納したインスタンスを初期化します。
		/// </summary>
		/// <param name="data">利用履歴のデータを指定します。</param>
		/// <param name="index">同日リストの連番を指定します。</param>
		public ItRapica(byte[] data, int index)
		{
			int dymd = ItMisc.ToShort(data, 0x00) >> 4;
			int mon = dymd / 100;
			int day = dymd % 100;
			int tmpVal = ItMisc.ToShort(data, 0x01) & 0xfff;
			int hour = tmpVal / 100;
			int min = tmpVal % 100;

			try
			{
				this.date = new DateTime(2000, mon, day, hour, min, index);
			}
			catch (Exception)
			{
				this.date = new DateTime(2000, 1, 1, 0, 0, 0);
			}
			this.balance = ItMisc.ToInt(data, 0x0c) & 0xffffff;
		}
	}
}
