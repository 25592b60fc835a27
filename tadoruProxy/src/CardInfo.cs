/*
 * Wraps one FeliCa reader object so the service can open its library, poll a card and return the
 * card's data as text. The constructor creates the reader and an empty SuicaInfo. Callers then
 * call OpenLibrary, ReadCyberne and CloseLibrary in that order, and read the result through
 * GetCyberneAllData or GetCyberneIdm. Only ReadCyberne writes the stored card data, and the status
 * methods report the reader's InitResult.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using pelvaLio.FeliCa;

using log4net;

namespace tadoruProxy
{
    /// <summary>
    /// カード情報を管理するクラス
    /// </summary>
    public class CardInfo
    {
        /// <summary>
        /// The string chosen is the one at the integer value of ItFelica.Result, so the order of
        /// these four strings has to follow that enum's order.
        /// </summary>
        private static string[] CardReaderStatusStr = { "pasori接続", "SmartCard接続", "ライブラリオープン失敗", "リーダ未接続" };

        /// <summary>
        /// ロガー宣言
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Idmを取得する。
        /// </summary>
        /// <returns>Idm文字列</returns>
        public string GetCyberneIdm()
        {
            // Returns an empty string until a ReadCyberne call succeeds.
            return this.suicaInfo.idm;
        }

        /// <summary>
        /// Returns the IDm followed by each block read, with a comma before every block; see
        /// ReadCyberne for the layout.
        /// </summary>
        public string GetCyberneAllData()     
        {
            return this.suicaInfo.allData;
        }

        /// <summary>
        /// カード情報読み込み
        /// </summary>
        /// <returns>読込OK=true NG=false</returns>
        public bool ReadCyberne()
        {

            // 処理結果フラグ
            bool retFlg = false;

            // カードをポーリングしIDM,PMMを取得。
            byte[] idm = new byte[8];
            byte[] pmm = new byte[8];


            // Polls once. When no card answers, the method returns false and keeps the idm and
            // allData from the previous successful read.
            if (this.ifc.PollingOnce(ref idm, ref pmm, ItFelica.SystemCodeCyberne))
            {

                // ブロックデータ読込み。
                List<byte[]> blockData = new List<byte[]>();
                // The number of blocks placed in blockData decides how many comma-separated fields
                // follow the IDm.
                this.ifc.BlockReadAll(idm, ItSuica.SeviceCode, ItSuica.SystemCode, ref blockData);

                // Idmを文字列化
                string idmStr = BitConverter.ToString(idm).Replace("-", "");
                // 全ブロック取得文字列化
                string FeliStr = string.Empty;
                // Each block adds a comma and then its bytes as upper-case hex without dashes, so
                // blocks B1 and B2 give ",B1,B2".
                for (int xi = 0; xi < blockData.Count; xi++)
                {
                    FeliStr += ",";
                    FeliStr += BitConverter.ToString(blockData[xi]).Replace("-", "");
                }

                // 読み取ったIdmと全ブロック情報をメンバ変数に格納。
                this.suicaInfo.idm = idmStr;
                // The IDm comes first with no leading comma. An 8-byte IDm becomes 16 hex digits,
                // giving "IDM,B1,B2".
                this.suicaInfo.allData = suicaInfo.idm + FeliStr;
                retFlg = true;
            }

            return retFlg;

        }
        private ItFelica ifc;


        // スイカ情報格納クラス。
        public class SuicaInfo
        {
            /// <summary>
            /// Within CardInfo, only idm and allData are assigned after construction.
            /// </summary>
            public string idm;
            public string allData;
            public List<ItSuica> data;
            public List<ItSuicaIO> dataIO;
            public int balance;
            public byte[] greenData;
            public List<byte[]> ticketData;

            /// <summary>
            /// コンストラクタ
            /// </summary>
            public SuicaInfo()
            {
                // 全部を初期化
                this.idm = string.Empty;
                this.allData = string.Empty;
                this.data = new List<ItSuica>();
                this.dataIO = new List<ItSuicaIO>();
                this.balance = 0;
                this.greenData = new byte[16];
                this.ticketData = new List<byte[]>();
            }
        };

        private SuicaInfo suicaInfo;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public CardInfo()
        {
            this.ifc = new ItFelica();
            this.suicaInfo = new SuicaInfo();
        }

        public string getReaderStatusStr()
        {
            return CardReaderStatusStr[(int)this.ifc.InitResult];
        }

        public ItFelica.Result getCardReaderStatus()
        {
            return this.ifc.InitResult;
        }

        /// <summary>
        /// リーダライブラリオープン
        /// </summary>
        public ItFelica.Result OpenLibrary()
        {
            // The library is opened only when the reader reports a Pasori or SmartCard connection.
            // Any other InitResult, such as NoConnect, is returned unchanged without an open
            // attempt.
            if (this.ifc.InitResult == ItFelica.Result.Pasori
                || this.ifc.InitResult == ItFelica.Result.SmartCard)
            {
                {
                    if (this.ifc.OpenLibrary() == false)
                    {
                        log.Error(string.Format("カードリーダライブラリオープン失敗({0})", ItFelica.Result.OpenError));
                        return ItFelica.Result.OpenError;
                    }
                }
            }
          
            // A successful open returns the connection type rather than a separate success value,
            // and callers branch on it.
            return this.ifc.InitResult;
        }

        /// <summary>
        /// リーダライブラリクローズ
        /// </summary>
        public bool CloseLibrary()
        {
            return this.ifc.CloseLibrary();
        }

        /// <summary>
        /// ライブラリVerNoの取得
        /// </summary>
        /// <returns></returns>
        public uint GetVersionNumber()
        {
            return (uint)this.ifc.GetVersionNumber();
        }

      

    }
}
