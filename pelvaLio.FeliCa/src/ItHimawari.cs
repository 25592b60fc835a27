using System;

namespace pelvaLio.FeliCa
{
	/// <summary>
	/// 交通系IC ひまわり を表します。
	/// </summary>
	public struct ItHimawari
	{
		/// <summary>
		/// IC カードのシステムコードを表します。
		/// </summary>
		public static ushort SystemCode = 0x800D;

		/// <summary>
		/// IC カードのサービスコードを表します。
		/// </summary>
		public static ushort SeviceCode = 0x00CD;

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
		public ItHimawari(byte[] data)
		{
			if (data[0x0d] == 0)
			{
				this.date = DateTime.Now;
				this.balance = 0;

				return;
			}

			try
			{
				this.date = new DateTime(2000 + data[0x00], data[0x01], data[0x02], data[0x03], data[0x04], data[0x05]);
			}
			catch (Exception)
			{
				this.date = new DateTime(2000, 1, 1, 0, 0, 0);
			}
			this.balance = ItMisc.ToShort(data, 0x0e);
		}
	}
}
