/*
 * Drives a card reader through the native felica.dll. OpenLibrary initializes the library and
 * opens a reader, and every card operation except IsAlive first checks the isOpenLib flag it sets,
 * returning false, zero or an empty string while the library is closed. Each operation builds the
 * library's parameter structures from managed arrays pinned with GCHandle, stores their addresses
 * as 32-bit integers, calls the native function, converts what it wrote, then frees each handle it
 * allocated. System codes are passed high byte first, while service codes go in the machine's own
 * byte order. SetCallback, StartPolling and StopPolling hand repeated polling to the library, with
 * card arrival and loss reported as messages named by the constructor's strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace pelvaLio.FeliCa
{
	/// <summary>
	/// パソリ制御クラス
	/// </summary>
	public class ItPasori : IFelicaBase
	{
		/*-----------------------------------------------------------------
		* Structure
		-----------------------------------------------------------------*/
		/// <summary>ポーリングコマンド送信情報</summary>
		private struct StructurePolling
		{
			/// <summary>システムコード</summary>
			public int lngSystemCode;
			/// <summary> タイムスロット</summary>
			public byte bytTimeSlot;
		}
		/// <summary>カード情報</summary>
		private struct StructureCardInformation
		{
			/// <summary> ICカードの ID </summary>
			public int lngCardIdm;
			/// <summary> ICカードの PMm </summary>
			public int lngCardPmm;
		}
		/// <summary>ブロック暗号化なしの読み込み命令送信情報</summary>
		private struct InputStructureReadBlockWithoutEncryption
		{
			/// <summary> ICカードの ID </summary>
			public int lngCardIdm;
			/// <summary> サービス数 </summary>
			public byte bytNumberOfServices;
			/// <summary> サービスコードリスト </summary>
			public int lngServiceCodeList;
			/// <summary> ブロック数 </summary>
			public byte bytNumberOfBlocks;
			/// <summary> ブロックリスト </summary>
			public int lngBlockList;
		}
		/// <summary>ブロック暗号化なしの読み込み命令戻り値情報</summary>
		private struct OutputStructureReadBlockWithoutEncryption
		{
			/// <summary> ステータスフラグ 1 </summary>
			public int lngStatusFlag1;
			/// <summary> ステータスフラグ 2 </summary>
			public int lngStatusFlag2;
			/// <summary> 結果ブロック数 </summary>
			public int lngResultNumberOfBlocks;
			/// <summary> ブロックデータ受信バッファー(16*ブロック数)(Byte型) </summary>
			public int lngBlockData;
		}
		/// <summary>システムコード検索送信情報</summary>
		private struct StructureInputSystemCode
		{
			/// <summary> ICカードの ID </summary>
			public int lngCardIdm;
		}
		/// <summary>システムコード戻り値情報</summary>
		private struct StructureOutputSystemCode
		{
			/// <summary> 取得システム数 </summary>
			public byte bytNumberOfSystemCodes;
			/// <summary> システムコードリスト(256 Bytes) </summary>
			public int lngSystemCodeList;
		}
		/// <summary>サービスコード検索送信情報</summary>
		private struct StructureInputSearchServiceCode
		{
			/// <summary> エリアコードバッファのサイズ </summary>
			public int lngBufferSizeOfAreaCodes;
			/// <summary> サービスコードバッファのサイズ </summary>
			public int lngBufferSizeOfServiceCodes;
			/// <summary> 探索の起点とするIndex </summary>
			public ushort ushOffsetOfAreaServiceIndex;
		}
		/// <summary>サービスコード検索情報</summary>
		private struct StructureOutputSearchServiceCode
		{
			/// <summary>取得したサービスコード数</summary>
			public int lngNumberOfServiceCodes;
			/// <summary>取得したサービスコード配列へのポインタ(サービスコード列挙時のみ)</summary>
			public int lngServiceCodeList;
			/// <summary>取得したエリアコードの数</summary>
			public int lngNumberOfAreaCodes;
			/// <summary>取得したエリアコード配列へのポインタ(エリアコード列挙時のみ)</summary>
			public int lngAreaCodeList;
			/// <summary>取得したサービスコード配列へのポインタ(エリアコード検索またはサービスコード検索のみ)</summary>
			public int lngEndServiceCodeList;
		}
		/// <summary>コールバック設定情報</summary>
		private struct CallBackParameters
		{
			/// <summary> ハンドル </summary>
			public IntPtr hHandle;
			/// <summary> カードを見つけたときに通知するメッセージ </summary>
			public int lngMessageOfCardFind;
			/// <summary> カードが監視範囲から外れたときに通知するメッセージ </summary>
			public int lngMessageOfCardLoss;
			/// <summary> ポーリングの間隔(ミリ秒) </summary>
			public uint lInterval;
			/// <summary> カードのポーリングが失敗したときにリトライする回数 </summary>
			public uint lRetryCount;
		}
		/*-----------------------------------------------------------------
		* Member
		-----------------------------------------------------------------*/
		/// <summary>ライブラリ動作状態</summary>
		private bool isOpenLib = false;
		/// <summary>FeliCaライブラリ初期化</summary>
		[DllImport("felica.dll", EntryPoint = "initialize_library")]
		private static extern bool initialize_library();
		/// <summary>FeliCaライブラリ終了</summary>
		[DllImport("felica.dll", EntryPoint = "dispose_library")]
		private static extern bool dispose_library();
		/// <summary>リーダ・ライタを検索してオープン</summary>
		[DllImport("felica.dll", EntryPoint = "open_reader_writer_auto")]
		private static extern bool open_reader_writer_auto();
		/// <summary>バージョン情報を取得</summary>
		[DllImport("felica.dll", EntryPoint = "get_version_information")]
		private static extern bool get_version_information(StringBuilder sbVersionNumber);
		/// <summary>バージョンナンバーを取得</summary>
		[DllImport("felica.dll", EntryPoint = "get_version_number")]
		private static extern bool get_version_number(ref uint nVersionNumber);
		/// <summary>ポーリングおよびカード情報の取得</summary>
		[DllImport("felica.dll", EntryPoint = "polling_and_get_card_information")]
		private static extern bool polling_and_get_card_information(ref StructurePolling udtPolling,
			ref byte bytNumberOfCards, ref StructureCardInformation udtCardInformation);
		/// <summary>ブロック暗号化なしの読み込み</summary>
		[DllImport("felica.dll", EntryPoint = "read_block_without_encryption")]
		private static extern bool read_block_without_encryption(ref InputStructureReadBlockWithoutEncryption udtInputReadBlockWithoutEncryption,
			ref OutputStructureReadBlockWithoutEncryption udtOutputReadBlockWithoutEncryption);
		/// <summary>コールバックの設定</summary>
		[DllImport("felica.dll", EntryPoint = "set_call_back_parameters")]
		private static extern bool set_call_back_parameters(ref CallBackParameters udtCallBackParameters);
		/// <summary>ポーリングを繰り返し開始する</summary>
		[DllImport("felica.dll", EntryPoint = "start_polling")]
		private static extern bool start_polling(ref StructurePolling udtPolling);
		/// <summary>ポーリングを止める</summary>
		[DllImport("felica.dll", EntryPoint = "stop_polling")]
		private static extern bool stop_polling();
		/// <summary>リーダ・ライタとの接続状態を確認</summary>
		[DllImport("felica.dll", EntryPoint = "reader_writer_is_alive")]
		private static extern bool reader_writer_is_alive(ref IntPtr udtAliveFlag);
		/// <summary>ポーリングおよびシステムコード検索</summary>
		[DllImport("felica.dll", EntryPoint = "polling_and_request_system_code")]
		private static extern bool polling_and_request_system_code(ref StructurePolling udtPolling,
			ref StructureInputSystemCode udtInputSystemCode, ref StructureCardInformation udtCardInformation,
			ref StructureOutputSystemCode udtOutputSystemCode);
		/// <summary>ポーリングおよびサービスコードの探索</summary>
		[DllImport("felica.dll", EntryPoint = "polling_and_search_service_code")]
		private static extern bool polling_and_search_service_code(ref StructurePolling udtPolling,
			ref StructureInputSearchServiceCode udtInputSearchServiceCode, ref StructureCardInformation udtCardInformation,
			ref StructureOutputSearchServiceCode udtOutputSearchServiceCode);

		/// <summary>ワイルドカードを示す</summary>
		public static ushort SeviceCodeWildCard = 0xFFFF;

		/// <summary>
		/// Message names sent to the library by SetCallback; the constructor always replaces these
		/// defaults with its arguments.
		/// </summary>
		private readonly string msgFindCard = "FindFelica";
		private readonly string msgLoseCard = "LoseFelica";

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="prmFindCard">カードを見つけた場合に送信するメッセージのIDを文字列で指定</param>
		/// <param name="prmLoseCard">カードがなくなった場合に送信するメッセージのIDを文字列で指定</param>
		public ItPasori(string prmFindCard, string prmLoseCard)
		{
			// The strings are only stored here; SetCallback converts them to null-terminated byte
			// strings when registering.
			msgFindCard = prmFindCard;
			msgLoseCard = prmLoseCard;
		}
		/// <summary>
		/// dllが動作しているかを確認
		/// </summary>
		/// <returns>実行: true</returns>
		public bool IsOpenLibrary()
		{
			// Reflects only this instance's flag, which OpenLibrary sets after both
			// initialize_library and open_reader_writer_auto succeed and CloseLibrary clears after
			// a successful dispose_library; unlike IsAlive, it does not ask the reader.
			return isOpenLib;
		}
		/// <summary>
		/// dllライブラリを開く
		/// </summary>
		/// <returns>処理結果 正常:true 異常:false</returns>
		public bool OpenLibrary()
		{
			// 二重実行の防止
			if (IsOpenLibrary())
			{
				// A second OpenLibrary while open returns true without initializing the library
				// again.
				return true;
			}

			// Only the first native call is guarded: a DllNotFoundException means felica.dll could
			// not be loaded, and it is reported as false so the ItFelica constructor can move on
			// to its next step; the later calls are reached only after this one has loaded the
			// library.
			try
			{
				// ライブラリ初期化
				if (!initialize_library())
				{
					return false;
				}
			}
			catch (DllNotFoundException)
			{
				return false;
			}

			// リーダー・ライター・オープン
			if (!open_reader_writer_auto())
			{
				// オープンに失敗したのでライブラリを終了する
				dispose_library();
				// Disposing after a failed open leaves the library uninitialized with isOpenLib
				// still false, so a later OpenLibrary starts again from initialize_library.
				return false;
			}

			// The flag is set only once both steps have succeeded, so the other methods treat a
			// half-opened library as closed.
			isOpenLib = true;
			return true;
		}
		/// <summary>
		/// dllライブラリの終了
		/// </summary>
		/// <returns>処理結果 正常:true 異常:false</returns>
		public bool CloseLibrary()
		{
			if (!IsOpenLibrary())
			{
				// Closing an already closed library counts as success and makes no native call.
				return true;
			}

			// ライブラリ終了
			if (!dispose_library())
			{
				// If dispose_library fails, isOpenLib stays true, so the library is still treated
				// as open and CloseLibrary can be tried again.
				return false;
			}

			isOpenLib = false;

			return true;
		}
		/// <summary>
		/// バージョン情報取得
		/// </summary>
		/// <returns>バージョン情報</returns>
		public string GetVersionInformation()
		{
			// 戻り値用文字列
			string result = string.Empty;

			// With the library closed, the empty string is returned and no native call is made.
			if (!IsOpenLibrary())
			{
				return result;
			}

			// バージョン取得用の文字列
			StringBuilder sb = new StringBuilder(256);

			// The StringBuilder's capacity of 256 characters is the buffer the library writes
			// into; if the call returns false, the empty result is kept.
			if (get_version_information(sb))
			{
				result = sb.ToString();
			}

			return result;
		}
		/// <summary>
		/// バージョン番号取得
		/// </summary>
		/// <returns>バージョン番号</returns>
		public int GetVersionNumber()
		{
			uint versionNumber = 0;

			if (!IsOpenLibrary())
			{
				return (int)versionNumber;
			}

			// The boolean result is not checked; versionNumber starts at 0, so 0 comes back if the
			// library leaves it untouched.
			get_version_number(ref versionNumber);
			return (int)versionNumber;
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
			bool result = true;

			// サイズチェック
			if (idm.Length < 8 || pmm.Length < 8)
			{
				// The library writes the IDm and PMm straight into these caller arrays, so each
				// must hold at least 8 bytes; a null array throws NullReferenceException here
				// instead of returning false.
				return false;
			}

			// パソリチェック
			if (!IsOpenLibrary())
			{
				return false;
			}

			// ポーリング構造体を作成
			StructurePolling StrutPolling = new StructurePolling();
			byte[] SystemCode = BitConverter.GetBytes(sysCode);
			// BitConverter gives the machine's byte order, little-endian on Windows, and Reverse
			// puts the high byte first: 0xFE00 becomes {0x00, 0xFE} and then {0xFE, 0x00}.
			Array.Reverse(SystemCode);
			GCHandle hSystemCode;
			hSystemCode = GCHandle.Alloc(SystemCode, GCHandleType.Pinned);
			// The library receives only this address as a 32-bit integer, so the array must stay
			// pinned until its handle is freed after the native call; otherwise the garbage
			// collector could move it while the library reads it.
			StrutPolling.lngSystemCode = hSystemCode.AddrOfPinnedObject().ToInt32();
			StrutPolling.bytTimeSlot = 0;

			// カード情報構造体を作成
			StructureCardInformation strCardInfo = new StructureCardInformation();
			// IDmを受けるバッファでfixする
			GCHandle hIdm;
			// Because the caller's own array is pinned, the IDm lands in idm directly and nothing
			// is copied back after the call; pmm is handled the same way.
			hIdm = GCHandle.Alloc(idm, GCHandleType.Pinned);
			strCardInfo.lngCardIdm = hIdm.AddrOfPinnedObject().ToInt32();

			// PMmを受けるバッファでfixする
			GCHandle hPmm;
			hPmm = GCHandle.Alloc(pmm, GCHandleType.Pinned);
			strCardInfo.lngCardPmm = hPmm.AddrOfPinnedObject().ToInt32();

			// ポーリング & カード取得
			byte[] numberOfCard = new byte[1];
			GCHandle hNumberOfCard;
			hNumberOfCard = GCHandle.Alloc(numberOfCard, GCHandleType.Pinned);
			// The library can return true while reporting zero cards in numberOfCard, so that case
			// is turned into false below.
			result = polling_and_get_card_information(ref StrutPolling, ref numberOfCard[0], ref strCardInfo);
			// カードが取得できない場合もエラー
			if (result == true && numberOfCard[0] == 0)
			{
				result = false;
			}

			//ハンドル解放
			if (hSystemCode.IsAllocated)
			{
				// Each handle allocated above is freed whether the native call returned true or
				// false.
				hSystemCode.Free();
			}

			if (hIdm.IsAllocated)
			{
				hIdm.Free();
			}

			if (hPmm.IsAllocated)
			{
				hPmm.Free();
			}

			if (hNumberOfCard.IsAllocated)
			{
				hNumberOfCard.Free();
			}

			return result;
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
			bool result = true;

			// サイズチェック
			if (idm.Length < 8 || data.Length < 16)
			{
				// data must hold at least 16 bytes because the one requested block is written
				// straight into it; idm needs 8 bytes.
				return false;
			}

			// パソリチェック
			if (!IsOpenLibrary())
			{
				return false;
			}

			// 送信パラメータを作成
			InputStructureReadBlockWithoutEncryption strInputRead = new InputStructureReadBlockWithoutEncryption();
			// IDm
			GCHandle hIdm;
			hIdm = GCHandle.Alloc(idm, GCHandleType.Pinned);
			// Here idm is an input: the library reads the card's IDm from the caller's array, such
			// as one that PollingOnce filled.
			strInputRead.lngCardIdm = hIdm.AddrOfPinnedObject().ToInt32();

			// サービスコードリスト数
			strInputRead.bytNumberOfServices = 1;

			// サービスコード
			byte[] btSeviceCode = BitConverter.GetBytes(seviceCode);
			// Unlike the system code, the service code is not reversed, so on a little-endian
			// machine 0x090F is passed as {0x0F, 0x09}.
			GCHandle hSeviceCode;
			hSeviceCode = GCHandle.Alloc(btSeviceCode, GCHandleType.Pinned);
			strInputRead.lngServiceCodeList = hSeviceCode.AddrOfPinnedObject().ToInt32();

			// ブロック数
			strInputRead.bytNumberOfBlocks = 1;

			// ブロック
			byte[] btblockAddr = new byte[] { 0x00, addr };
			// A single two-byte block-list element whose second byte carries addr, so block
			// numbers from 0 to 255 can be given.
			GCHandle hblockAddr;
			hblockAddr = GCHandle.Alloc(btblockAddr, GCHandleType.Pinned);
			strInputRead.lngBlockList = hblockAddr.AddrOfPinnedObject().ToInt32();

			// 戻り値受け取り用データ
			OutputStructureReadBlockWithoutEncryption strOutputRead = new OutputStructureReadBlockWithoutEncryption();
			// The library writes the two status flags and the block count into these one-byte
			// pinned arrays through the addresses stored in strOutputRead; only flag1 is examined
			// afterwards.
			byte[] flag1 = new byte[1];
			byte[] flag2 = new byte[1];
			GCHandle hFlag1;
			hFlag1 = GCHandle.Alloc(flag1, GCHandleType.Pinned);
			strOutputRead.lngStatusFlag1 = hFlag1.AddrOfPinnedObject().ToInt32();
			GCHandle hFlag2;
			hFlag2 = GCHandle.Alloc(flag2, GCHandleType.Pinned);
			strOutputRead.lngStatusFlag2 = hFlag2.AddrOfPinnedObject().ToInt32();

			// 取得したブロック数
			byte[] blocksNum = new byte[1];
			GCHandle hblocksNum;
			hblocksNum = GCHandle.Alloc(blocksNum, GCHandleType.Pinned);
			strOutputRead.lngResultNumberOfBlocks = hblocksNum.AddrOfPinnedObject().ToInt32();

			// 戻り値受け取り用ポインタ
			GCHandle hBuffPointer;
			hBuffPointer = GCHandle.Alloc(data, GCHandleType.Pinned);
			// The caller's data array itself is the receive buffer, so the block's 16 bytes arrive
			// in it without a copy.
			strOutputRead.lngBlockData = hBuffPointer.AddrOfPinnedObject().ToInt32();

			// 読み込み
			result = read_block_without_encryption(ref strInputRead, ref strOutputRead);
			// The native call can return true while status flag 1 is nonzero, so a nonzero flag1
			// also makes the read count as failed.
			if (result == true && flag1[0] != 0)
			{
				result = false; //値が取得できない場合もエラー
			}

			// ハンドル解放
			if (hIdm.IsAllocated)
			{
				hIdm.Free();
			}

			if (hSeviceCode.IsAllocated)
			{
				hSeviceCode.Free();
			}

			if (hblockAddr.IsAllocated)
			{
				hblockAddr.Free();
			}

			if (hFlag1.IsAllocated)
			{
				hFlag1.Free();
			}

			if (hFlag2.IsAllocated)
			{
				hFlag2.Free();
			}

			if (hblocksNum.IsAllocated)
			{
				hblocksNum.Free();
			}

			if (hBuffPointer.IsAllocated)
			{
				hBuffPointer.Free();
			}

			return result;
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
			// result is not changed after this, so any call that gets past the two checks returns
			// true; the number of blocks read shows only in how many arrays were added to data.
			bool result = true;

			// サイズチェック
			if (idm.Length < 8)
			{
				return false;
			}

			// パソリチェック
			if (!IsOpenLibrary())
			{
				return false;
			}

			// 送信パラメータを作成
			InputStructureReadBlockWithoutEncryption strInputRead = new InputStructureReadBlockWithoutEncryption();
			// IDm
			GCHandle hIdm;
			hIdm = GCHandle.Alloc(idm, GCHandleType.Pinned);
			strInputRead.lngCardIdm = hIdm.AddrOfPinnedObject().ToInt32();

			// サービスコードリスト数
			strInputRead.bytNumberOfServices = 1;

			// サービスコード
			byte[] btSeviceCode = BitConverter.GetBytes(seviceCode);
			GCHandle hSeviceCode;
			hSeviceCode = GCHandle.Alloc(btSeviceCode, GCHandleType.Pinned);
			strInputRead.lngServiceCodeList = hSeviceCode.AddrOfPinnedObject().ToInt32();

			// ブロック数
			strInputRead.bytNumberOfBlocks = 1;

			// ブロック
			byte[] btblockAddr = new byte[] { 0x00, 0x00 };
			// The block list starts at block 0; the loop changes its second byte in place, which
			// works because the structure holds the pinned array's address rather than a copy of
			// its contents.
			GCHandle hblockAddr;
			hblockAddr = GCHandle.Alloc(btblockAddr, GCHandleType.Pinned);
			strInputRead.lngBlockList = hblockAddr.AddrOfPinnedObject().ToInt32();

			// 戻り値受け取り用データ
			OutputStructureReadBlockWithoutEncryption strOutputRead = new OutputStructureReadBlockWithoutEncryption();
			byte[] flag1 = new byte[1];
			byte[] flag2 = new byte[1];
			GCHandle hFlag1;
			hFlag1 = GCHandle.Alloc(flag1, GCHandleType.Pinned);
			strOutputRead.lngStatusFlag1 = hFlag1.AddrOfPinnedObject().ToInt32();
			GCHandle hFlag2;
			hFlag2 = GCHandle.Alloc(flag2, GCHandleType.Pinned);
			strOutputRead.lngStatusFlag2 = hFlag2.AddrOfPinnedObject().ToInt32();

			// 取得したブロック数
			byte[] blocksNum = new byte[1];
			GCHandle hblocksNum;
			hblocksNum = GCHandle.Alloc(blocksNum, GCHandleType.Pinned);
			strOutputRead.lngResultNumberOfBlocks = hblocksNum.AddrOfPinnedObject().ToInt32();

			// 戻り値受け取り用ポインタ
			byte[] buff = new byte[16];
			// One 16-byte buffer is reused for every block, which is why each result is cloned
			// before it is stored.
			GCHandle hBuffPointer;
			hBuffPointer = GCHandle.Alloc(buff, GCHandleType.Pinned);
			strOutputRead.lngBlockData = hBuffPointer.AddrOfPinnedObject().ToInt32();

			// 読み込み
			for (int i = 0; i < 128; i++)
			{
				// At most 128 blocks, numbers 0 to 127, are read, one native call each.
				btblockAddr[1] = (byte)i;
				// Clearing first means the empty-block test below sees zeros rather than the
				// previous block's bytes if the library writes nothing.
				Array.Clear(buff, 0, buff.Length);
				// Reading stops at the first failed call, nonzero status flag 1, or block whose
				// bytes 0 and 2 are both zero; for example, if blocks 0 to 4 read fine and block 5
				// fails, data receives 5 arrays.
				if (!read_block_without_encryption(ref strInputRead, ref strOutputRead) || flag1[0] != 0 || (buff[0] == 0 && buff[2] == 0))
				{
					break;
				}
				// The clone detaches the stored block from the shared buffer; data is appended to
				// and not cleared, so it must not be null and keeps any entries it already had.
				data.Add((byte[])buff.Clone());
			}

			// ハンドル解放
			if (hIdm.IsAllocated)
			{
				hIdm.Free();
			}

			if (hSeviceCode.IsAllocated)
			{
				hSeviceCode.Free();
			}

			if (hblockAddr.IsAllocated)
			{
				hblockAddr.Free();
			}

			if (hFlag1.IsAllocated)
			{
				hFlag1.Free();
			}

			if (hFlag2.IsAllocated)
			{
				hFlag2.Free();
			}

			if (hblocksNum.IsAllocated)
			{
				hblocksNum.Free();
			}

			if (hBuffPointer.IsAllocated)
			{
				hBuffPointer.Free();
			}

			return result;
		}
		/// <summary>
		/// ライブラリよりメッセージ送信先を設定
		/// </summary>
		/// <param name="hWind">Windowオブジェクトのハンドル</param>
		/// <returns>処理結果 正常:true 異常:false</returns>
		public bool SetCallback(IntPtr hWind)
		{
			bool result = false;

			if (!IsOpenLibrary())
			{
				return result;
			}

			// コールバック設定構造体を作成
			CallBackParameters strCallBack = new CallBackParameters();
			// ハンドル設定
			strCallBack.hHandle = hWind;

			// カードを見つけたら送信するメッセージを登録
			byte[] btMessageOfCardFind = Array.ConvertAll((msgFindCard + "\0").ToCharArray(), c => Convert.ToByte(c));
			// Each name becomes a null-terminated string of one byte per character; Convert.ToByte
			// throws OverflowException for a character above 255, so names must stay within that
			// range.
			GCHandle hMessageOfCardFind;
			hMessageOfCardFind = GCHandle.Alloc(btMessageOfCardFind, GCHandleType.Pinned);
			// The library is given the bytes' address, and this handle is freed as soon as
			// set_call_back_parameters returns.
			strCallBack.lngMessageOfCardFind = hMessageOfCardFind.AddrOfPinnedObject().ToInt32();

			// カードが監視範囲から外れたら送信するメッセージを登録
			byte[] btMessageOfCardLoss = Array.ConvertAll((msgLoseCard + "\0").ToCharArray(), c => Convert.ToByte(c));
			GCHandle hMessageOfCardLoss;
			hMessageOfCardLoss = GCHandle.Alloc(btMessageOfCardLoss, GCHandleType.Pinned);
			strCallBack.lngMessageOfCardLoss = hMessageOfCardLoss.AddrOfPinnedObject().ToInt32();

			// リトライ回数
			strCallBack.lRetryCount = 1;

			// ポーリング間隔
			strCallBack.lInterval = 100;

			// Registration always uses a retry count of 1 and a polling interval of 100, which the
			// CallBackParameters field comment gives in milliseconds.
			if (set_call_back_parameters(ref strCallBack))
			{
				result = true;
			}

			// ハンドル解放
			if (hMessageOfCardFind.IsAllocated)
			{
				hMessageOfCardFind.Free();
			}

			if (hMessageOfCardLoss.IsAllocated)
			{
				hMessageOfCardLoss.Free();
			}

			return result;
		}
		/// <summary>
		/// スレッド処理による割り込み通信開始
		/// </summary>
		/// <param name="sysCode">ポーリングで検索するシステムコード 65024 はそれ以外</param>
		/// <returns>処理結果 正常:true 異常:false</returns>
		public bool StartPolling(ushort sysCode)
		{
			bool result = false;

			if (!IsOpenLibrary())
			{
				return result;
			}

			// ポーリング構造体を作成
			StructurePolling StrutPolling = new StructurePolling();
			byte[] SystemCode = BitConverter.GetBytes(sysCode);
			// As in PollingOnce, the system code is passed high byte first, and its handle is
			// freed as soon as start_polling returns.
			Array.Reverse(SystemCode);
			GCHandle hSystemCode;
			hSystemCode = GCHandle.Alloc(SystemCode, GCHandleType.Pinned);
			StrutPolling.lngSystemCode = hSystemCode.AddrOfPinnedObject().ToInt32();
			StrutPolling.bytTimeSlot = 0;

			if (start_polling(ref StrutPolling))
			{
				result = true;
			}

			if (hSystemCode.IsAllocated)
			{
				hSystemCode.Free();
			}

			return result;
		}
		/// <summary>
		/// スレッド処理による割り込み通信停止
		/// </summary>
		/// <returns>処理結果 正常:true 異常:false</returns>
		public bool StopPolling()
		{
			bool result = false;

			// Stopping requires an open library; otherwise false is returned without a native
			// call.
			if (!IsOpenLibrary())
			{
				return result;
			}

			if (stop_polling())
			{
				result = true;
			}

			return result;
		}
		/// <summary>
		/// パソリ動作確認
		/// </summary>
		/// <returns>結果 動作:true</returns>
		public bool IsAlive()
		{

			IntPtr aliveFlag;
			// IsAlive does not check isOpenLib and always calls the library; aliveFlag starts as
			// 0, so the answer is false if the library leaves it unchanged.
			aliveFlag = new IntPtr(Convert.ToInt32(false));
			// The boolean result of reader_writer_is_alive is ignored; only the value written into
			// aliveFlag decides, with any nonzero value meaning true.
			reader_writer_is_alive(ref aliveFlag);
			return Convert.ToBoolean(aliveFlag.ToInt32());
		}
		/// <summary>
		/// システムコードリスト取得
		/// </summary>
		/// <param name="idm">取得カードのIDmを返す。REF8バイト</param>
		/// <param name="sysCode">取得したシステムコードリストを返す</param>
		/// <returns>取得結果 正常:true</returns>
		public bool RequestSystemCode(ref byte[] idm, ref List<ushort> sysCode)
		{
			bool result = false;

			if (!IsOpenLibrary())
			{
				return result;
			}

			// サイズチェック
			if (idm.Length < 8)
			{
				// idm must hold 8 bytes because the polled card's IDm is written into it; unlike
				// PollingOnce, this check comes after the open check.
				return false;
			}

			// ポーリング構造体を作成
			StructurePolling StrutPolling = new StructurePolling();
			// Polling uses the two bytes 0xFF, 0xFF, the same value as SeviceCodeWildCard, instead
			// of a caller-given system code.
			byte[] SystemCode = new byte[] { 0xFF, 0xFF };
			GCHandle hSystemCode;
			hSystemCode = GCHandle.Alloc(SystemCode, GCHandleType.Pinned);
			StrutPolling.lngSystemCode = hSystemCode.AddrOfPinnedObject().ToInt32();
			StrutPolling.bytTimeSlot = 0;

			// カード情報構造体を作成
			StructureCardInformation strCardInfo = new StructureCardInformation();
			// IDmを受けるバッファでfixする
			GCHandle hIdm;
			hIdm = GCHandle.Alloc(idm, GCHandleType.Pinned);
			strCardInfo.lngCardIdm = hIdm.AddrOfPinnedObject().ToInt32();

			// PMmを利用しないので受けるバッファでfixする
			byte[] _pmm = new byte[8];
			GCHandle hPmm;
			hPmm = GCHandle.Alloc(_pmm, GCHandleType.Pinned);
			strCardInfo.lngCardPmm = hPmm.AddrOfPinnedObject().ToInt32();

			// 送信時データ構造体を作成
			StructureInputSystemCode strInSystemCode = new StructureInputSystemCode();
			// The request receives the same pinned idm address that the polling step writes to.
			strInSystemCode.lngCardIdm = hIdm.AddrOfPinnedObject().ToInt32();

			// リストを受けるバッファでfixする
			StructureOutputSystemCode strOutSystemCode = new StructureOutputSystemCode();
			// 244 bytes (256 - 12) receive the list as two-byte codes, room for 122 codes.
			byte[] _systemCodeList = new byte[256 - 12];
			GCHandle hSystemCodeList;
			hSystemCodeList = GCHandle.Alloc(_systemCodeList, GCHandleType.Pinned);
			strOutSystemCode.lngSystemCodeList = hSystemCodeList.AddrOfPinnedObject().ToInt32();

			// ポーリング & リクエスト
			result = polling_and_request_system_code(ref StrutPolling, ref strInSystemCode, ref strCardInfo, ref strOutSystemCode);
			// リストを返却
			for (int i = 0; i < strOutSystemCode.bytNumberOfSystemCodes; i++)
			{
				// Each code arrives high byte first, and swapping the pair feeds BitConverter
				// little-endian input: bytes 0x00, 0x03 become {0x03, 0x00} and the code 0x0003.
				// The list is read even if the call returned false, using whatever count the
				// zero-initialized structure then holds.
				byte[] btSystemCode = new byte[] { _systemCodeList[i * 2 + 1], _systemCodeList[i * 2] };
				// Codes are appended to the caller's list, which must not be null and is not
				// cleared first.
				sysCode.Add(BitConverter.ToUInt16(btSystemCode, 0));
			}

			//ハンドル解放
			if (hSystemCode.IsAllocated)
			{
				hSystemCode.Free();
			}

			if (hIdm.IsAllocated)
			{
				hIdm.Free();
			}

			if (hPmm.IsAllocated)
			{
				hPmm.Free();
			}

			if (hSystemCodeList.IsAllocated)
			{
				hSystemCodeList.Free();
			}

			return result;
		}
		/// <summary>
		/// サービスコードリスト取得
		/// </summary>
		/// <param name="sysCode">取得するサービスコードのシステムコード 65024 はそれ以外</param>
		/// <param name="serviceCode">取得したサービスコードリストを返す</param>
		/// <returns>処理結果 正常:true 異常:false</returns>
		public bool SearchServiceCode(ushort sysCode, ref List<ushort> serviceCode)
		{
			bool result = false;

			if (!IsOpenLibrary())
			{
				return result;
			}

			// ポーリング構造体を作成
			StructurePolling StrutPolling = new StructurePolling();
			byte[] SystemCode = BitConverter.GetBytes(sysCode);
			Array.Reverse(SystemCode);
			GCHandle hSystemCode;
			hSystemCode = GCHandle.Alloc(SystemCode, GCHandleType.Pinned);
			StrutPolling.lngSystemCode = hSystemCode.AddrOfPinnedObject().ToInt32();
			StrutPolling.bytTimeSlot = 0;

			// カード情報構造体を作成
			StructureCardInformation strCardInfo = new StructureCardInformation();
			// IDmを受けるバッファでfixする
			byte[] _idm = new byte[8];
			// No IDm comes from the caller here: _idm and _pmm only receive the polled card's
			// values and are dropped when the method returns.
			byte[] _pmm = new byte[8];

			GCHandle hIdm;
			hIdm = GCHandle.Alloc(_idm, GCHandleType.Pinned);
			strCardInfo.lngCardIdm = hIdm.AddrOfPinnedObject().ToInt32();

			// PMmを利用しないので受けるバッファでfixする
			GCHandle hPmm;
			hPmm = GCHandle.Alloc(_pmm, GCHandleType.Pinned);
			strCardInfo.lngCardPmm = hPmm.AddrOfPinnedObject().ToInt32();

			// 送信時データ構造体を作成
			StructureInputSearchServiceCode strInSearchServiceCode = new StructureInputSearchServiceCode();
			// Each buffer size is given as 60 / 2 = 30, the number of two-byte codes one of the
			// 60-byte arrays below can hold.
			strInSearchServiceCode.lngBufferSizeOfAreaCodes = 60 / 2;
			strInSearchServiceCode.lngBufferSizeOfServiceCodes = 60 / 2;
			// A single search call is made from index 0, so only what that call returns reaches
			// the caller.
			strInSearchServiceCode.ushOffsetOfAreaServiceIndex = 0;

			// リストを受けるバッファでfixする
			StructureOutputSearchServiceCode strOutSearchServiceCode = new StructureOutputSearchServiceCode();
			byte[] _dataCodeList = new byte[60];
			GCHandle hDataCodeList;
			hDataCodeList = GCHandle.Alloc(_dataCodeList, GCHandleType.Pinned);
			// Three separate 60-byte buffers are pinned, one for each list address in the output
			// structure; only the service code list is copied back.
			strOutSearchServiceCode.lngServiceCodeList = hDataCodeList.AddrOfPinnedObject().ToInt32();
			byte[] _areaCodeList = new byte[60];
			GCHandle hAreaCodeList;
			hAreaCodeList = GCHandle.Alloc(_areaCodeList, GCHandleType.Pinned);
			strOutSearchServiceCode.lngAreaCodeList = hAreaCodeList.AddrOfPinnedObject().ToInt32();
			byte[] _endServiceCodeList = new byte[60];
			GCHandle hEndServiceCodeList;
			hEndServiceCodeList = GCHandle.Alloc(_endServiceCodeList, GCHandleType.Pinned);
			strOutSearchServiceCode.lngEndServiceCodeList = hEndServiceCodeList.AddrOfPinnedObject().ToInt32();

			// ポーリング & リクエスト
			result = polling_and_search_service_code(ref StrutPolling, ref strInSearchServiceCode, ref strCardInfo, ref strOutSearchServiceCode);
			// リストを返却
			for (int i = 0; i < strOutSearchServiceCode.lngNumberOfServiceCodes; i++)
			{
				// Service codes are read low byte first with no swap, unlike RequestSystemCode, so
				// bytes 0x0F, 0x09 give 0x090F; as there, the list is read even if the call
				// returned false and codes are appended to the caller's list.
				serviceCode.Add(BitConverter.ToUInt16(_dataCodeList, i * 2));
			}

			//ハンドル解放
			if (hSystemCode.IsAllocated)
			{
				hSystemCode.Free();
			}

			if (hIdm.IsAllocated)
			{
				hIdm.Free();
			}

			if (hPmm.IsAllocated)
			{
				hPmm.Free();
			}

			if (hDataCodeList.IsAllocated)
			{
				hDataCodeList.Free();
			}

			if (hAreaCodeList.IsAllocated)
			{
				hAreaCodeList.Free();
			}

			if (hEndServiceCodeList.IsAllocated)
			{
				hEndServiceCodeList.Free();
			}

			return result;
		}
	}
}
