/*
 * Polls once for a card with the Suica system code, reads its history blocks and closes the
 * reader, then opens the station database and prints one decoded line per block before closing the
 * database.
 */
using System;
using System.Collections.Generic;
using pelvaLio.FeliCa;

namespace SuicaHistory
{
	/// <summary>
	/// リーダ上の Suica の履歴を駅名つきで表示する例
	/// </summary>
	static class Program
	{
		static int Main()
		{
			// リーダを開いて Suica をポーリング
			ItFelica felica = new ItFelica();
			byte[] idm = new byte[8];
			byte[] pmm = new byte[8];
			// Both arrays are 8 bytes long before the call, and exit code 1 is used both for no
			// card and for a database that will not open.
			if (!felica.PollingOnce(ref idm, ref pmm, ItSuica.SystemCode))
			{
				Console.WriteLine("Suica が見つかりません: {0}", felica.InitResult);
				return 1;
			}

			// 履歴を全ブロック読む
			List<byte[]> blocks = new List<byte[]>();
			felica.BlockReadAll(idm, ItSuica.SeviceCode, ItSuica.SystemCode, ref blocks);
			felica.CloseLibrary();

			// 作業フォルダの駅名DB
			Sqlite db = new Sqlite();
			if (!db.Open())
			{
				Console.WriteLine("TadoruStn.db を開けません");
				return 1;
			}

			// BitConverter puts dashes between bytes, so removing them prints the IDm as 16 hex
			// digits.
			Console.WriteLine("IDm {0}  駅DB {1}", BitConverter.ToString(idm).Replace("-", ""), db.GetVersionString());
			foreach (byte[] block in blocks)
			{
				ItSuica history = new ItSuica(block, db, 0);
				Console.WriteLine("{0:yyyy/MM/dd HH:mm}  {1}  {2} → {3}  残高 {4}円",
					history.Date, history.ProcString, history.InStationName, history.OutStationName, history.Balance);
			}
			db.Close();
			return 0;
		}
	}
}
