using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace pelvaLio.FeliCa
{
	/// <summary>
	/// FeliCa制御クラス
	/// </summary>
	public class ItFelica
	{
		/*-----------------------------------------------------------------
		* Member
		-----------------------------------------------------------------*/
		/// <summary>サービスコードのワイルドカードを表す値</summary>
		public static ushort SeviceCodeWildCard = 0xFFFF;
		/// <summary>共通領域のシステムコード</summary>
		public static ushort SystemCodeCommon = 0xFE00;
		/// <summary>Cyberneのシステムコード</summary>
		public static ushort SystemCodeCyberne = 0x0003;
		/// <summary>カードを認識した場合のメッセージID</summary>
		private static string msgFindCard = "FindFelica";
		/// <summary>カードがなくなった場合のメッセージID</summary>
		private static string msgLoseCard = "LoseFelica";

		/// <summary>
		/// カード認識を示します
		/// </summary>
		public enum Result
		{
			/// <summary>パソリ</summary>
			Pasori = 0,
			/// <summary>スマートカードリーダ</summary>
			SmartCard = 1,
			/// <summary>どちらも開けない</summary>
			OpenError = 2,
			/// <summary>リーダ未接続</summary>
			NoConnect = 3,
		}

		/// <summary> 初期読み込み結果 </summary>
		public readonly Result InitResult;
		/// <summary>利用前に宣言する制御クラス</summary>
		private IFelicaBase felicaBase;
		/// <summary>Window Messageの送信時の値</summary>
		public readonly uint wmFindCard;
		/// <summary>Window Messageの送信時の値</summary>
		public readonly uint wmLoseCard;

		[DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern uint RegisterWindowMessage(string msgString);

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public ItFelica()
		{
			wmFindCard = RegisterWindowMessage(msgFindCard);
			wmLoseCard = RegisterWindowMessage(msgLoseCard);

			felicaBase = new ItSCard(wmFindCard, wmLoseCard);
			// 利用可能なリーダの制御クラスを順に試す
			if (felicaBase.OpenLibrary())
			{
				if (felicaBase.IsAlive())
				{
					InitResult = Result.SmartCard;
					return;
				}
				else
				{
					// 不要な機能なのでクローズ
					InitResult = Result.NoConnect;
					felicaBase.CloseLibrary();
				}
			}

			felicaBase = new ItPasori(msgFindCard, msgLoseCard);
			if (felicaBase.OpenLibrary())
			{
				if (felicaBase.IsAlive())
				{
					InitResult = Result.Pasori;
					return;
				}
				else
				{
					// 不要な機能なのでクローズ
					InitResult = Result.NoConnect;
					felicaBase.CloseLibrary();
				}
			}

			if (InitResult != Result.NoConnect)
			{
				InitResult = Result.OpenError;
			}

			// 初期Error
			felicaBase = null;
		}

		/// <summary>
		/// Felicaライブラリが動作しているかを確認
		/// </summary>
		/// <returns>true = 動作</returns>
		public bool IsOpenLibrary()
		{
			if (felicaBase == null)
			{
				return false;
			}

			return felicaBase.IsOpenLibrary();
		}
		/// <summary>
		/// Felicaライブラリを開く
		/// すでに開いてる場合は何もせず正常扱い
		/// </summary>
		/// <returns>処理結果 正常:true 異常:false</returns>
		public bool OpenLibrary()
		{
			if (felicaBase == null)
			{
				return false;
			}

			return felicaBase.OpenLibrary();
		}
		/// <summary>
		/// Felicaライブラリを閉じる
		/// すでに閉じてる場合は何もせず正常扱い
		/// </summary>
		/// <returns>処理結果 正常:true 異常:false</returns>
		public bool CloseLibrary()
		{
			if (felicaBase == null)
			{
				return false;
			}

			return felicaBase.CloseLibrary();
		}
		/// <summary>
		/// バージョン情報を取得
		/// </summary>
		/// <returns>バージョン情報</returns>
		public string GetVersionInformation()
		{
			if (felicaBase == null)
			{
				return string.Empty;
			}

			return felicaBase.GetVersionInformation();
		}
		/// <summary>
		/// バージョン番号を取得
		/// </summary>
		/// <returns>バージョン番号</returns>
		public int GetVersionNumber()
		{
			if (felicaBase == null)
			{
				return 0;
			}

			return felicaBase.GetVersionNumber();
		}
		/// <summary>
		/// カード検出
		/// </summary>
		/// <param name="idm">検出されたカードのIDmを返す。REF8バイト</param>
		/// <param name="pmm">検出されたカードのPMmを返す。REF8バイト</param>
		/// <param name="sysCode">ポーリングで検索するシステムコード 65024 はそれ以外</param>
		/// <returns>結果 検出:true</returns>
		public bool PollingOnce(ref byte[] idm, ref byte[] pmm, ushort sysCode)
		{
			if (felicaBase == null)
			{
				return false;
			}

			return felicaBase.PollingOnce(ref idm, ref pmm, sysCode);
		}
		/// <summary>
		/// 指定ブロック読み込み
		/// 指定ブロックのデータを読む。データはRef型で
		/// </summary>
		/// <param name="idm">カードのIDm 8バイト</param>
		/// <param name="seviceCode">サービスコード 16ビット</param>
		/// <param name="sysCode">システムコード 65024 はそれ以外</param>
		/// <param name="addr">ブロックアドレス</param>
		/// <param name="data">読み込んだデータ</param>
		/// <returns>結果 正常:true</returns>
		public bool BlockRead(byte[] idm, ushort seviceCode, ushort sysCode, byte addr, ref byte[] data)
		{
			if (felicaBase == null)
			{
				return false;
			}

			return felicaBase.BlockRead(idm, seviceCode, sysCode, addr, ref data);
		}
		/// <summary>
		/// 指定ブロック連続読み込み
		/// 指定カード全データを読む。データはRef型で
		/// </summary>
		/// <param name="idm">カードのIDm 8バイト</param>
		/// <param name="seviceCode">サービスコード 16ビット</param>
		/// <param name="sysCode">システムコード 65024 はそれ以外</param>
		/// <param name="data">読み込んだデータ</param>
		/// <returns>結果 正常:true</returns>
		public bool BlockReadAll(byte[] idm, ushort seviceCode, ushort sysCode, ref List<byte[]> data)
		{
			if (felicaBase == null)
			{
				return false;
			}

			return felicaBase.BlockReadAll(idm, seviceCode, sysCode, ref data);
		}
		/// <summary>
		/// コールバックの登録
		/// </summary>
		/// <param name="hWind">WindowMessageを送信する時のハンドル</param>
		/// <returns>処理結果 正常:true 異常:false</returns>
		public bool SetCallback(IntPtr hWind)
		{
			if (felicaBase == null)
			{
				return false;
			}

			return felicaBase.SetCallback(hWind);
		}
		/// <summary>
		/// コールバックの対象となるカードを指定し、スレッド処理による割り込み通信を開始
		/// </summary>
		/// <param name="sysCode">ポーリングで検索するシステムコード 65024 はそれ以外</param>
		/// <returns>処理結果 正常:true 異常:false</returns>
		public bool StartPolling(ushort sysCode)
		{
			if (felicaBase == null)
			{
				return false;
			}

			return felicaBase.StartPolling(sysCode);
		}
		/// <summary>
		/// スレッド処理による割り込み通信停止
		/// </summary>
		/// <returns>処理結果 正常:true 異常:false</returns>
		public bool StopPolling()
		{
			if (felicaBase == null)
			{
				return false;
			}

			return felicaBase.StopPolling();
		}
		/// <summary>
		/// 動作確認
		/// </summary>
		/// <returns>結果 動作:true</returns>
		public bool IsAlive()
		{
			if (felicaBase == null)
			{
				return false;
			}

			return felicaBase.IsAlive();
		}
		/// <summary>
		/// システムコードリスト取得
		/// </summary>
		/// <param name="idm">取得カードのIDmを返す。REF8バイト</param>
		/// <param name="sysCode">取得したシステムコードリストを返す</param>
		/// <returns>取得結果 正常:true</returns>
		public bool RequestSystemCode(ref byte[] idm, ref List<ushort> sysCode)
		{
			if (felicaBase == null)
			{
				return false;
			}

			return felicaBase.RequestSystemCode(ref idm, ref sysCode);
		}
		/// <summary>
		/// サービスコードリスト取得
		/// </summary>
		/// <param name="sysCode">取得するサービスコードのシステムコード 65024 はそれ以外</param>
		/// <param name="serviceCode">取得したサービスコードリストを返す</param>
		/// <returns>処理結果 正常:true 異常:false</returns>
		public bool SearchServiceCode(ushort sysCode, ref List<ushort> serviceCode)
		{
			if (felicaBase == null)
			{
				return false;
			}

			return felicaBase.SearchServiceCode(sysCode, ref serviceCode);
		}
	}
}
