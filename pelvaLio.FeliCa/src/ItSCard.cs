/*
 * Drives a FeliCa card through the first PC/SC reader that winscard lists, wrapping each FeliCa
 * command frame in the pass-through APDU FF 00 00 00 Lc and unwrapping the reply. OpenLibrary must
 * succeed first, because it stores the resource-manager context that the card calls use;
 * CloseLibrary stops polling before releasing that context. Each card operation runs inside
 * WithCard, which connects, builds the protocol header that SCardTransmit needs, runs a lambda and
 * disconnects, so no connection is kept between calls. Transmit builds and checks frames, and
 * Polling and ReadBlock sit on top of it. StartPolling instead runs a background thread that polls
 * every 100 ms and posts a window message when a card appears or disappears.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace pelvaLio.FeliCa
{
	/// <summary>
	/// スマートカードリーダ(PC/SC)制御クラス
	/// </summary>
	public class ItSCard : IFelicaBase
	{
		/*-----------------------------------------------------------------
		* Member
		-----------------------------------------------------------------*/
		/// <summary>正常終了</summary>
		private const int SCARD_S_SUCCESS = 0;
		/// <summary>ユーザスコープ</summary>
		private const int SCARD_SCOPE_USER = 0;
		/// <summary>共有接続</summary>
		private const int SCARD_SHARE_SHARED = 2;
		/// <summary>リーダへの直接接続(カード不要)</summary>
		private const int SCARD_SHARE_DIRECT = 3;
		/// <summary>プロトコル T=0 または T=1</summary>
		private const int SCARD_PROTOCOL_T0_T1 = 3;
		/// <summary>切断時にカードをそのままにする</summary>
		private const int SCARD_LEAVE_CARD = 0;
		/// <summary>リーダのバージョン属性 0xMMmmbbbb</summary>
		private const int SCARD_ATTR_VENDOR_IFD_VERSION = 0x00010102;
		/// <summary>ポーリングの間隔(ミリ秒)</summary>
		private const int POLLING_INTERVAL = 100;

		/// <summary>ライブラリ動作状態</summary>
		private bool isOpenLib = false;
		/// <summary>リソースマネージャのコンテキスト</summary>
		private IntPtr hContext = IntPtr.Zero;
		/// <summary>カードを見つけたときに送信するメッセージ</summary>
		private readonly uint wmFindCard;
		/// <summary>カードがなくなったときに送信するメッセージ</summary>
		private readonly uint wmLoseCard;
		/// <summary>メッセージの送信先</summary>
		private IntPtr hWnd = IntPtr.Zero;
		/// <summary>ポーリングスレッド</summary>
		private Thread pollingThread = null;
		/// <summary>ポーリング継続フラグ</summary>
		private volatile bool isPolling = false;

		/// <summary>リソースマネージャのコンテキストを確立</summary>
		[DllImport("winscard.dll")]
		private static extern int SCardEstablishContext(IntPtr dwScope, IntPtr pvReserved1, IntPtr pvReserved2, ref IntPtr phContext);
		/// <summary>リソースマネージャのコンテキストを解放</summary>
		[DllImport("winscard.dll")]
		private static extern int SCardReleaseContext(IntPtr hContext);
		/// <summary>リーダの一覧を取得</summary>
		[DllImport("winscard.dll", CharSet = CharSet.Ansi)]
		private static extern int SCardListReaders(IntPtr hContext, string mszGroups, byte[] mszReaders, ref IntPtr pcchReaders);
		/// <summary>カードに接続</summary>
		[DllImport("winscard.dll", CharSet = CharSet.Ansi)]
		private static extern int SCardConnect(IntPtr hContext, string szReader, IntPtr dwShareMode, IntPtr dwPreferredProtocols,
			ref IntPtr phCard, ref IntPtr pdwActiveProtocol);
		/// <summary>カードとの接続を切断</summary>
		[DllImport("winscard.dll")]
		private static extern int SCardDisconnect(IntPtr hCard, IntPtr dwDisposition);
		/// <summary>APDUの送受信</summary>
		[DllImport("winscard.dll")]
		private static extern int SCardTransmit(IntPtr hCard, byte[] pioSendPci, byte[] pbSendBuffer, IntPtr cbSendLength,
			IntPtr pioRecvPci, byte[] pbRecvBuffer, ref IntPtr pcbRecvLength);
		/// <summary>リーダの属性を取得</summary>
		[DllImport("winscard.dll")]
		private static extern int SCardGetAttrib(IntPtr hCard, IntPtr dwAttrId, byte[] pbAttr, ref IntPtr pcbAttrLen);
		/// <summary>ウィンドウメッセージを送信</summary>
		[DllImport("user32.dll")]
		private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="wmFindCard">カードを見つけた場合に送信するメッセージのID</param>
		/// <param name="wmLoseCard">カードがなくなった場合に送信するメッセージのID</param>
		public ItSCard(uint wmFindCard, uint wmLoseCard)
		{
			this.wmFindCard = wmFindCard;
			this.wmLoseCard = wmLoseCard;
		}
		/// <summary>
		/// ライブラリが動作しているかを確認
		/// </summary>
		/// <returns>実行: true</returns>
		public bool IsOpenLibrary()
		{
			return isOpenLib;
		}
		/// <summary>
		/// ライブラリを開く(リソースマネージャに接続)
		/// </summary>
		/// <returns>処理結果 正常:true 異常:false</returns>
		public bool OpenLibrary()
		{
			// 二重実行の防止
			if (IsOpenLibrary())
			{
				// A second open keeps the existing context instead of establishing another one
				// that would never be released.
				return true;
			}

			// The context goes into the field only after success, so a failed open leaves the
			// object closed with hContext still zero.
			IntPtr context = IntPtr.Zero;
			try
			{
				// PC/SCサービスがなければエラー
				if (SCardEstablishContext(new IntPtr(SCARD_SCOPE_USER), IntPtr.Zero, IntPtr.Zero, ref context) != SCARD_S_SUCCESS)
				{
					return false;
				}
			}
			catch (DllNotFoundException)
			{
				return false;
			}

			hContext = context;
			isOpenLib = true;
			return true;
		}
		/// <summary>
		/// ライブラリの終了
		/// </summary>
		/// <returns>処理結果 正常:true 異常:false</returns>
		public bool CloseLibrary()
		{
			if (!IsOpenLibrary())
			{
				return true;
			}

			// ポーリングを止めてからコンテキストを解放
			StopPolling();
			if (SCardReleaseContext(hContext) != SCARD_S_SUCCESS)
			{
				// On failure the object stays open, with its context and flag unchanged.
				return false;
			}

			hContext = IntPtr.Zero;
			isOpenLib = false;

			return true;
		}
		/// <summary>
		/// バージョン情報取得
		/// </summary>
		/// <returns>バージョン情報(リーダ名)</returns>
		public string GetVersionInformation()
		{
			if (!IsOpenLibrary())
			{
				return string.Empty;
			}

			// The name of the first listed reader stands in for version information, and the
			// result is empty when no reader is listed.
			return GetReaderName() ?? string.Empty;
		}
		/// <summary>
		/// バージョン番号取得
		/// </summary>
		/// <returns>バージョン番号 メジャー*100+マイナー 取得できない場合:0</returns>
		public int GetVersionNumber()
		{
			int versionNumber = 0;

			if (!IsOpenLibrary())
			{
				return versionNumber;
			}

			// カードがなくても属性を読めるようリーダに直接接続
			string reader = GetReaderName();
			IntPtr hCard = IntPtr.Zero;
			IntPtr protocol = IntPtr.Zero;
			// Direct sharing with no preferred protocol connects to the reader even when no card
			// is present.
			if (reader == null || SCardConnect(hContext, reader, new IntPtr(SCARD_SHARE_DIRECT), IntPtr.Zero, ref hCard, ref protocol) != SCARD_S_SUCCESS)
			{
				return versionNumber;
			}

			byte[] attr = new byte[8];
			IntPtr attrLength = new IntPtr(attr.Length);
			// attrLength goes in as the buffer size and comes back as the attribute size, and at
			// least 4 bytes are needed for the DWORD.
			if (SCardGetAttrib(hCard, new IntPtr(SCARD_ATTR_VENDOR_IFD_VERSION), attr, ref attrLength) == SCARD_S_SUCCESS && attrLength.ToInt32() >= 4)
			{
				uint version = BitConverter.ToUInt32(attr, 0);
				// The DWORD is read in host byte order and the build part is dropped; for example,
				// 0x01020304 gives major 1 and minor 2, so the result is 1*100+2 = 102.
				versionNumber = (int)(version >> 24) * 100 + (int)((version >> 16) & 0xFF);
			}

			// Reached only after a successful connect, so each direct connection is closed again.
			SCardDisconnect(hCard, new IntPtr(SCARD_LEAVE_CARD));
			return versionNumber;
		}
		/// <summary>
		/// カード検出
		/// </summary>
		/// <param name="idm">検出されたカードのIDmを返す。REF8バイト</param>
		/// <param name="pmm">検出されたカードのPMmを返す。REF8バイト</param>
		/// <param name="sysCode">ポーリングで検索するシステムコード 65024 はそれ以外</param>
		/// <returns>検出の結果 正常:true</returns>
		public bool PollingOnce(ref byte[] idm, ref byte[] pmm, ushort sysCode)
		{
			// サイズチェック
			if (idm.Length < 8 || pmm.Length < 8)
			{
				return false;
			}

			// リーダチェック
			if (!IsOpenLibrary())
			{
				return false;
			}

			// A lambda cannot capture ref parameters, so the array references are copied; Polling
			// writes into these same arrays, so the caller still sees the IDm and PMm.
			byte[] cardIdm = idm;
			byte[] cardPmm = pmm;
			// False covers no reader, no card, a failed exchange and a polling reply shorter than
			// 18 bytes.
			return WithCard((hCard, sendPci) => Polling(hCard, sendPci, sysCode, cardIdm, cardPmm));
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
			// サイズチェック
			if (idm.Length < 8 || data.Length < 16)
			{
				return false;
			}

			// リーダチェック
			if (!IsOpenLibrary())
			{
				return false;
			}

			byte[] buffer = data;
			// data must already hold at least 16 bytes, and ReadBlock fills it in place only when
			// the read succeeds.
			return WithCard((hCard, sendPci) => ReadBlock(hCard, sendPci, idm, seviceCode, addr, buffer));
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
			// サイズチェック
			if (idm.Length < 8)
			{
				return false;
			}

			// リーダチェック
			if (!IsOpenLibrary())
			{
				return false;
			}

			// 読み込み
			List<byte[]> blocks = data;
			// Reads addresses 0 to 127 in order, one command per block, and appends to the
			// caller's list without clearing it. The loop ends at the first failed read, or at a
			// block whose bytes 0 and 2 are both 0, which counts as the end of the history. The
			// lambda returns true even when no block was read, so only a missing reader or card
			// gives false.
			return WithCard((hCard, sendPci) =>
			{
				byte[] buff = new byte[16];
				for (int i = 0; i < 128; i++)
				{
					Array.Clear(buff, 0, buff.Length);
					if (!ReadBlock(hCard, sendPci, idm, seviceCode, (byte)i, buff) || (buff[0] == 0 && buff[2] == 0))
					{
						break;
					}
					// buff is reused for the next address, so each kept block must be a copy.
					blocks.Add((byte[])buff.Clone());
				}
				return true;
			});
		}
		/// <summary>
		/// メッセージ送信先を設定
		/// </summary>
		/// <param name="hWind">Windowオブジェクトのハンドル</param>
		/// <returns>処理結果 正常:true 異常:false</returns>
		public bool SetCallback(IntPtr hWind)
		{
			if (!IsOpenLibrary())
			{
				return false;
			}

			// PollingThread posts its messages to this handle, so set it before StartPolling.
			hWnd = hWind;
			return true;
		}
		/// <summary>
		/// スレッド処理による割り込み通信開始
		/// </summary>
		/// <param name="sysCode">ポーリングで検索するシステムコード 65024 はそれ以外</param>
		/// <returns>処理結果 正常:true 異常:false</returns>
		public bool StartPolling(ushort sysCode)
		{
			if (!IsOpenLibrary())
			{
				return false;
			}

			// 動作中のポーリングは止めてから開始
			StopPolling();
			isPolling = true;
			pollingThread = new Thread(() => PollingThread(sysCode));
			// A background thread does not keep the process alive if polling is never stopped.
			pollingThread.IsBackground = true;
			pollingThread.Start();

			return true;
		}
		/// <summary>
		/// スレッド処理による割り込み通信停止
		/// </summary>
		/// <returns>処理結果 正常:true 異常:false</returns>
		public bool StopPolling()
		{
			if (!IsOpenLibrary())
			{
				return false;
			}

			if (pollingThread != null)
			{
				// isPolling is volatile, so the thread sees the change at its next loop test; Join
				// returns after the current poll and its 100 ms sleep.
				isPolling = false;
				pollingThread.Join();
				pollingThread = null;
			}

			return true;
		}
		/// <summary>
		/// リーダ動作確認
		/// </summary>
		/// <returns>結果 動作:true</returns>
		public bool IsAlive()
		{
			if (!IsOpenLibrary())
			{
				return false;
			}

			// Alive means that at least one reader is listed; no card is needed.
			return GetReaderName() != null;
		}
		/// <summary>
		/// システムコードリスト取得
		/// </summary>
		/// <param name="idm">取得カードのIDmを返す。REF8バイト</param>
		/// <param name="sysCode">取得したシステムコードリストを返す</param>
		/// <returns>取得結果 正常:true</returns>
		public bool RequestSystemCode(ref byte[] idm, ref List<ushort> sysCode)
		{
			if (!IsOpenLibrary())
			{
				return false;
			}

			// サイズチェック
			if (idm.Length < 8)
			{
				return false;
			}

			byte[] cardIdm = idm;
			List<ushort> codes = sysCode;
			return WithCard((hCard, sendPci) =>
			{
				// ワイルドカードでポーリングしてIDmを取得し、システムコードを要求
				byte[] response = null;
				// System code 0xFFFF matches any system, and the IDm it returns, written into the
				// caller's array, addresses Request System Code (0x0C), whose parameter is only
				// the IDm.
				if (!Polling(hCard, sendPci, 0xFFFF, cardIdm, new byte[8])
					|| !Transmit(hCard, sendPci, 0x0C, CopyIdm(cardIdm, 0), ref response) || response.Length < 11)
				{
					return false;
				}
				// システムコード数に続いてシステムコード(ビッグエンディアン)
				for (int i = 0; i < response[10] && 12 + i * 2 < response.Length; i++)
				{
					codes.Add((ushort)((response[11 + i * 2] << 8) | response[12 + i * 2]));
				}
				return true;
			});
		}
		/// <summary>
		/// サービスコードリスト取得
		/// </summary>
		/// <param name="sysCode">取得するサービスコードのシステムコード 65024 はそれ以外</param>
		/// <param name="serviceCode">取得したサービスコードリストを返す</param>
		/// <returns>処理結果 正常:true 異常:false</returns>
		public bool SearchServiceCode(ushort sysCode, ref List<ushort> serviceCode)
		{
			if (!IsOpenLibrary())
			{
				return false;
			}

			List<ushort> codes = serviceCode;
			return WithCard((hCard, sendPci) =>
			{
				byte[] idm = new byte[8];
				// The IDm of the polled system addresses every Search Service Code command below.
				if (!Polling(hCard, sendPci, sysCode, idm, new byte[8]))
				{
					return false;
				}
				// インデックス 0 から FFFF が返るまで探索
				for (int index = 0; index <= 0xFFFF; index++)
				{
					// インデックス(リトルエンディアン)
					byte[] param = CopyIdm(idm, 2);
					param[8] = (byte)index;
					param[9] = (byte)(index >> 8);
					byte[] response = null;
					if (!Transmit(hCard, sendPci, 0x0A, param, ref response) || response.Length < 12)
					{
						return false;
					}
					ushort code = (ushort)(response[10] | (response[11] << 8));
					if (code == 0xFFFF)
					{
						break;
					}
					// 2バイトはサービスコード、4バイトはエリアコードなので読み飛ばす
					if (response.Length == 12)
					{
						codes.Add(code);
					}
				}
				return true;
			});
		}
		/*-----------------------------------------------------------------
		* Private
		-----------------------------------------------------------------*/
		/// <summary>
		/// 使用するリーダ(最初に列挙されたリーダ)の名前を取得
		/// </summary>
		/// <returns>リーダ名 リーダがない場合:null</returns>
		private string GetReaderName()
		{
			// SCardListReaders fills a NUL-separated list ending in an extra NUL, and length is
			// both the buffer size on input and the size used on output.
			byte[] readers = new byte[1024];
			IntPtr length = new IntPtr(readers.Length);
			// An empty list starts with NUL, so it gives null even when the call succeeds.
			if (SCardListReaders(hContext, null, readers, ref length) != SCARD_S_SUCCESS || readers[0] == 0)
			{
				return null;
			}

			// NUL区切りの一覧の先頭
			return Encoding.ASCII.GetString(readers, 0, Array.IndexOf(readers, (byte)0));
		}
		/// <summary>
		/// カードに接続して処理を行い、切断する
		/// </summary>
		/// <param name="action">接続中の処理 引数はカードのハンドルと送信時のプロトコル情報(SCARD_IO_REQUEST)</param>
		/// <returns>処理の結果 カードなし:false</returns>
		private bool WithCard(Func<IntPtr, byte[], bool> action)
		{
			string reader = GetReaderName();
			IntPtr hCard = IntPtr.Zero;
			IntPtr protocol = IntPtr.Zero;
			// Shared mode lets other programs keep using the reader, and protocol returns T=0 or
			// T=1 for the header below.
			if (reader == null || SCardConnect(hContext, reader, new IntPtr(SCARD_SHARE_SHARED), new IntPtr(SCARD_PROTOCOL_T0_T1), ref hCard, ref protocol) != SCARD_S_SUCCESS)
			{
				return false;
			}

			// プロトコルと構造体のサイズ Windowsは32ビット、pcsc-liteはunsigned longが2つ
			int size = (Environment.OSVersion.Platform == PlatformID.Win32NT) ? 4 : IntPtr.Size;
			byte[] sendPci = new byte[size * 2];
			Array.Copy(BitConverter.GetBytes(protocol.ToInt64()), 0, sendPci, 0, size);
			Array.Copy(BitConverter.GetBytes((long)sendPci.Length), 0, sendPci, size, size);

			bool result = action(hCard, sendPci);

			// Leaving the card means it is not reset between operations.
			SCardDisconnect(hCard, new IntPtr(SCARD_LEAVE_CARD));
			return result;
		}
		/// <summary>
		/// FeliCaコマンドをパススルーAPDUで送信し、レスポンスを受け取る
		/// </summary>
		/// <param name="hCard">カードのハンドル</param>
		/// <param name="sendPci">送信時のプロトコル情報</param>
		/// <param name="command">コマンドコード</param>
		/// <param name="param">コマンドのパラメータ</param>
		/// <param name="response">レスポンス(長さとレスポンスコードを含む)を返す</param>
		/// <returns>結果 正常:true</returns>
		private bool Transmit(IntPtr hCard, byte[] sendPci, byte command, byte[] param, ref byte[] response)
		{
			// FF 00 00 00 Lc [長さ コマンドコード パラメータ]
			byte[] apdu = new byte[param.Length + 7];
			// Bytes 1 to 3 stay 0. Lc at index 4 and the FeliCa length byte at index 5 both count
			// the length byte, the command code and the parameters; for example, polling for
			// system 0x0003 sends FF 00 00 00 06 06 00 00 03 00 00.
			apdu[0] = 0xFF;
			apdu[4] = (byte)(param.Length + 2);
			apdu[5] = (byte)(param.Length + 2);
			apdu[6] = command;
			Array.Copy(param, 0, apdu, 7, param.Length);

			// 258 bytes allow a 256-byte frame plus the 2 status bytes.
			byte[] recv = new byte[258];
			IntPtr recvLength = new IntPtr(recv.Length);
			if (SCardTransmit(hCard, sendPci, apdu, new IntPtr(apdu.Length), IntPtr.Zero, recv, ref recvLength) != SCARD_S_SUCCESS)
			{
				return false;
			}

			// レスポンスフレームの後に SW 90 00
			int length = recvLength.ToInt32();
			// The reply must end in 90 00, and its response code at index 1 must be the command
			// code plus one (0x06 gives 0x07); index 0 is the frame length and is not checked.
			if (length < 4 || recv[length - 2] != 0x90 || recv[length - 1] != 0x00 || recv[1] != command + 1)
			{
				return false;
			}

			// Only the status word is removed, so index 0 is still the length byte, index 1 the
			// response code and the IDm starts at index 2.
			response = new byte[length - 2];
			Array.Copy(recv, response, response.Length);
			return true;
		}
		/// <summary>
		/// ポーリング
		/// </summary>
		/// <param name="hCard">カードのハンドル</param>
		/// <param name="sendPci">送信時のプロトコル情報</param>
		/// <param name="sysCode">システムコード</param>
		/// <param name="idm">IDmを返す 8バイト</param>
		/// <param name="pmm">PMmを返す 8バイト</param>
		/// <returns>結果 検出:true</returns>
		private bool Polling(IntPtr hCard, byte[] sendPci, ushort sysCode, byte[] idm, byte[] pmm)
		{
			// システムコード(ビッグエンディアン) リクエストコード:0 タイムスロット:0
			byte[] response = null;
			// Request code 0 asks for no extra data, and time slot 0 allows one answer. The 18
			// bytes are the length byte, the code, the 8-byte IDm and the 8-byte PMm.
			if (!Transmit(hCard, sendPci, 0x00, new byte[] { (byte)(sysCode >> 8), (byte)sysCode, 0x00, 0x00 }, ref response) || response.Length < 18)
			{
				return false;
			}

			Array.Copy(response, 2, idm, 0, 8);
			Array.Copy(response, 10, pmm, 0, 8);
			return true;
		}
		/// <summary>
		/// 暗号化なしで1ブロック読み込み
		/// </summary>
		/// <param name="hCard">カードのハンドル</param>
		/// <param name="sendPci">送信時のプロトコル情報</param>
		/// <param name="idm">カードのIDm</param>
		/// <param name="seviceCode">サービスコード</param>
		/// <param name="addr">ブロックアドレス</param>
		/// <param name="data">読み込んだデータ 16バイト</param>
		/// <returns>結果 正常:true</returns>
		private bool ReadBlock(IntPtr hCard, byte[] sendPci, byte[] idm, ushort seviceCode, byte addr, byte[] data)
		{
			// サービス数:1 サービスコード(リトルエンディアン) ブロック数:1 ブロックリスト(2バイト)
			byte[] param = CopyIdm(idm, 6);
			param[8] = 1;
			param[9] = (byte)seviceCode;
			param[10] = (byte)(seviceCode >> 8);
			param[11] = 1;
			param[12] = 0x80;
			param[13] = addr;

			// ステータスフラグ1が0以外はエラー
			byte[] response = null;
			// The response holds the length byte, 0x07, the IDm (2 to 9), status flag 1 (10),
			// status flag 2 (11), the block count (12) and then the data, so one block needs 13+16
			// = 29 bytes.
			if (!Transmit(hCard, sendPci, 0x06, param, ref response) || response.Length < 29 || response[10] != 0)
			{
				return false;
			}

			Array.Copy(response, 13, data, 0, 16);
			return true;
		}
		/// <summary>
		/// IDmを先頭に置いたパラメータを作る
		/// </summary>
		/// <param name="idm">カードのIDm</param>
		/// <param name="extra">IDmに続くバイト数</param>
		/// <returns>パラメータ</returns>
		private static byte[] CopyIdm(byte[] idm, int extra)
		{
			// The bytes after the IDm start at zero, and callers fill in only the fields they use.
			byte[] param = new byte[8 + extra];
			Array.Copy(idm, param, 8);
			return param;
		}
		/// <summary>
		/// ポーリングスレッド カードの検出・消失をメッセージで通知
		/// </summary>
		/// <param name="sysCode">ポーリングで検索するシステムコード</param>
		private void PollingThread(ushort sysCode)
		{
			byte[] idm = new byte[8];
			byte[] pmm = new byte[8];
			bool isFind = false;

			while (isPolling)
			{
				// Every poll opens and closes its own connection through WithCard, about every 100
				// ms.
				bool find = PollingOnce(ref idm, ref pmm, sysCode);
				// Messages are posted only on a change. isFind starts false, so a card already
				// present gives one find message, and no lose message is posted until a card has
				// been seen.
				if (find != isFind)
				{
					PostMessage(hWnd, find ? wmFindCard : wmLoseCard, IntPtr.Zero, IntPtr.Zero);
					isFind = find;
				}
				Thread.Sleep(POLLING_INTERVAL);
			}
		}
	}
}
