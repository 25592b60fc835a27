/*
 * Turns an iD card, read as a list of blocks, into one value. Block 0 gives the formatted receipt
 * number, block 1 the expiry date, block 2 the balance ceiling and the birth year and month, and
 * block 3 the latest transaction's timestamp, amount and running total. Each date goes through the
 * DateTime constructor inside try/catch, so out-of-range fields fall back to 2000-01-01 00:00:00.
 * Balance is derived last from upperLimit, sumMoney and the transaction date, so those three must
 * be set before it.
 */
using System;

namespace pelvaLio.FeliCa
{
	/// <summary>
	/// 電子マネー iD を表します。
	/// </summary>
	public struct ItId
	{
		/// <summary>
		/// IC カードのシステムコードを表します。
		/// </summary>
		public static ushort SystemCode = 0xFE00;

		/// <summary>
		/// IC カードのサービスコードを表します。
		/// </summary>
		public static ushort SeviceCode = 0x40CB;

		/// <summary>
		/// 受付番号を設定または取得します。
		/// </summary>
		private string idNo;
			
		/// <summary>
		/// カードの有効期限日を設定または取得します。
		/// </summary>
		private DateTime expDate;
		
		/// <summary>
		/// カード残高の上限額を設定または取得します。
		/// </summary>
		private int upperLimit;
		
		/// <summary>
		/// カード所有者の生年月を設定または取得します。
		/// </summary>
		private DateTime birthday;
		
		/// <summary>
		/// 日付を設定または取得します。
		/// </summary>
		private DateTime date;
		
		/// <summary>
		/// 取引金額を設定または取得します。
		/// </summary>
		private int money;
	
		/// <summary>
		/// 合計金額を設定または取得します。
		/// </summary>
		private int sumMoney;

		/// <summary>
		/// 残額を設定または取得します。
		/// </summary>
		private int balance;

		/// <summary>
		/// 受付番号を設定または取得します。
		/// </summary>
		public string IdNo
		{
			get
			{
				return this.idNo;
			}
			private set
			{
				this.idNo = value;
			}
		}
			
		/// <summary>
		/// カードの有効期限日を設定または取得します。
		/// </summary>
		public DateTime ExpDate
		{
			get
			{
				return this.expDate;
			}
			private set
			{
				this.expDate = value;
			}
		}
		
		/// <summary>
		/// カード残高の上限額を設定または取得します。
		/// </summary>
		public int UpperLimit
		{
			get
			{
				return this.upperLimit;
			}
			private set
			{
				this.upperLimit = value;
			}
		}
		
		/// <summary>
		/// カード所有者の生年月を設定または取得します。
		/// </summary>
		public DateTime Birthday
		{
			get
			{
				return this.birthday;
			}
			private set
			{
				this.birthday = value;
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
		/// 合計金額を設定または取得します。
		/// </summary>
		public int SumMoney
		{
			get
			{
				return this.sumMoney;
			}
			private set
			{
				this.sumMoney = value;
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
		/// IC カードのデータを格納したインスタンスを初期化します。
		/// </summary>
		/// <param name="data">IC カードのデータを指定します。</param>
		public ItId(System.Collections.Generic.List<byte[]> data)
		{
			// data needs at least four entries (blocks 0–3). Indexing a List<byte[]> past its
			// Count throws ArgumentOutOfRangeException.
			byte[] block0 = data[0];

			this.idNo = string.Empty;
			// Walks bytes 12 down to 5 and writes each nibble as its decimal value, so eight bytes
			// give sixteen digits. A space goes before bytes 10, 8 and 6, making four groups of
			// four. Example: bytes 12 and 11 holding 0x12 and 0x34 start the string as "1234 ".
			for (int i = 12; i >= 5; i--)
			{
				if (i == 10 || i == 8 || i == 6)
				{
					this.idNo += " ";
				}
				this.idNo += System.Convert.ToString(block0[i] >> 4) + System.Convert.ToString(block0[i] & 0xf);
			}

			byte[] block1 = data[1];
			int yyyy = ItMisc.ToNum(block1, 0x0f, 0x2);
			int mm = ItMisc.ToNum(block1, 0x0d, 0x1);
			int dd = ItMisc.ToNum(block1, 0x0c, 0x1);
			try
			{
				// A zero month or day, or a value such as month 13, makes the constructor throw,
				// and the catch uses 2000-01-01 instead.
				this.expDate = new DateTime(yyyy, mm, dd, 0, 0, 0);
			}
			catch (Exception)
			{
				this.expDate = new DateTime(2000, 1, 1, 0, 0, 0);
			}
		
			byte[] block2 = data[2];
			this.upperLimit = ItMisc.ToNum(block2, 0x0f, 0x3);
			yyyy = ItMisc.ToNum(block2, 0x0a, 0x2);
			mm = ItMisc.ToNum(block2, 0x08, 0x1);
			try
			{
				// Only the year and month are stored, so the day is fixed at 1.
				this.birthday = new DateTime(yyyy, mm, 1, 0, 0, 0);
			}
			catch (Exception)
			{
				this.birthday = new DateTime(2000, 1, 1, 0, 0, 0);
			}
			
			byte[] block3 = data[3];
			// The transaction year is a single field added to 2000. Hour, minute and second come
			// from offsets 0x0b down to 0x09.
			yyyy = 2000 + ItMisc.ToNum(block3, 0x0e, 0x1);
			mm = ItMisc.ToNum(block3, 0x0d, 0x1);
			dd = ItMisc.ToNum(block3, 0x0c, 0x1);
			int hour = ItMisc.ToNum(block3, 0x0b, 0x1);
			int min = ItMisc.ToNum(block3, 0x0a, 0x1);
			int sec = ItMisc.ToNum(block3, 0x09, 0x1);
			try
			{
				this.date = new DateTime(yyyy, mm, dd, hour, min, sec);
			}
			catch (Exception)
			{
				this.date = new DateTime(2000, 1, 1, 0, 0, 0);
			}
			
			this.money = ItMisc.ToNum(block3, 0x07, 0x3);
			// sumMoney feeds the balance below. With upperLimit 30000 and sumMoney 5000 in the
			// current month, the balance is 25000; a transaction dated in any other month leaves
			// 30000. The result depends on DateTime.Now at the moment the struct is built.
			this.sumMoney = ItMisc.ToNum(block3, 0x04, 0x3);
			//　日付が今月以外なら残額を上限額からにする
			this.balance = ((date.Year != DateTime.Now.Year || date.Month != DateTime.Now.Month) ? this.upperLimit : (this.upperLimit - this.sumMoney));
		}
	}
}
