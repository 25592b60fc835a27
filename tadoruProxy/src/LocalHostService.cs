/*
 * Runs as a Windows service that answers HTTP requests on localhost with the data of a FeliCa card
 * on the reader. OnStart starts the listener on the configured port and registers one asynchronous
 * accept. OnRequestReceive handles that request and only then registers the next one, so requests
 * are served one at a time. A request for /crossdomain.xml returns the file stored beside the
 * executable. Any other path opens the reader library with up to three attempts, reads the card
 * and closes the library again. Every reply, including the card-path error texts, is sent as plain
 * UTF-8 text with status 200.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Reflection;
using pelvaLio.FeliCa;
using log4net;

namespace tadoruProxy
{
    public class LocalHostService : ServiceBase
    {
        /// <summary>
        /// ロガー宣言
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>リソース</summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>HTTP受信リスナー</summary>
        private HttpListener listener;

        /// <summary>リクエスト先のURL</summary>
        private const string BASE_URL = "http://localhost:{0}/";

        /// <summary>エラー内容： カードリーダーオープンエラー</summary>
        private const string ERR_CARD_READER_OPEN = "リーダーライブラリオープンエラー";
        /// <summary>エラー内容： カード読込みエラー</summary>
        private const string ERR_CARD_NOTHING = "カードリードエラー";


        /// <summary>受信パラメタ：クロスドメイン認証リクエスト</summary>
        private const string URL_CROSSDOMAIN = "/crossdomain.xml";

        /// <summary>処理種別(内部):クロスドメイン認証処理</summary>
        private const int PROC_CODE_CROSSDOMAIN = 1;

        /// <summary>カード情報クラス</summary>
        private CardInfo cardInfo;

        private string testUrl = string.Empty;

        /// <summary>
        /// Set by OpenLibrary after each attempt. While it is NoConnect, the next OpenLibrary call
        /// replaces cardInfo before opening. OnStart overwrites this starting value.
        /// </summary>
        private ItFelica.Result cardReaderStatus = ItFelica.Result.NoConnect;
        /// <summary>
        /// 不要なリソースを破棄
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
		
		/// <summary>
		/// デザイナ編集サポートのメソッド
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "tadoruProxy";
		}

        /// <summary>
        /// コンストラクタ
        /// </summary>
		public LocalHostService()
		{
			InitializeComponent();
		}

        /// <summary>
        /// サービス開始
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            log.Info("サービスを開始しています．．．");
            
            // 受け付けるリクエストURLを取得
            string port = Properties.Settings.Default.Port;
            string url = string.Format(BASE_URL, port);
            log.Info(string.Format("リクエストを受け付けるURL={0}", url)); 

            // リスナーを作成
            this.listener = new HttpListener();
            this.listener.Prefixes.Add(url);
            
            // リスナーを開始
            this.listener.Start();
           
            // リクエストを受け付け開始する
            EventRegistBeginGetContext();

            // カード情報クラスを生成
            cardInfo = new CardInfo();
            // If the reader reports NoConnect here, the first card request builds a new CardInfo
            // before it tries to open the library.
            cardReaderStatus = cardInfo.getCardReaderStatus();
           
            log.Info("サービスを開始しました。:" + cardInfo.getReaderStatusStr());
        }

        /// <summary>
        /// サービス終了
        /// </summary>
        protected override void OnStop()
        {
            log.Info("サービスを終了しています．．．");

            // リソース開放
            if (this.listener != null)
            {
                // After the listener is closed and the field is cleared, the finally block in
                // OnRequestReceive sees null and stops registering new accepts.
                listener.Close();
                listener = null;
                log.Info("HttpListenerを解放しました。");
            }
            if (cardInfo != null)
            {
                cardInfo = null;
                log.Info("カード情報クラスを解放しました。");
            }
            log.Info("サービスを終了しました。");
        }

        /// <summary>
        /// リクエスト受信イベント
        /// </summary>
        /// <param name="result"></param>
        void OnRequestReceive(IAsyncResult result)
        {
            // 新たなリクエストを受け付けられるよう、リスナーを再開しておく
            try
            {
                // The listener is taken from the async state rather than the field, so ending the
                // accept still works after OnStop has set the field to null.
                HttpListener httpListener = (HttpListener)result.AsyncState;

                HttpListenerContext context = httpListener.EndGetContext(result);
                log.Info("サービスリクエストを開始しました。");
                // リクエスト種別を判定
                int procCode = Determine_URL(context);

                switch (procCode)
                {
                        // クロスドメイン認証の時
                    case PROC_CODE_CROSSDOMAIN:
                        RequestCrossdomain(context);
                        break;
                        // カード情報取得の時
                    default:
                        // Every URL other than the exact crossdomain path leads to a card read,
                        // including "/" and paths with a query string.
                        RequestCardInfo(context);
                        break;
                }

            }
            catch (Exception e)
            {
                // Exceptions from either handler end up here, including those from
                // RequestCardInfo, which has no catch of its own. They are only logged.
                log.Error(string.Format("サービスリクエストの処理に失敗しました={0}", e.Message));
            }
            finally
            {
                // サービス終了でリスナーを閉じた後は再開しない
                if (this.listener != null && this.listener.IsListening)
                {
                    // The next accept is registered only after this request has finished, so a
                    // second request waits until the current card read is done.
                    EventRegistBeginGetContext();
                }
                log.Info("サービスリクエストを終了しました。");
            }

        }

        /// <summary>
        /// クロスドメイン要求
        /// </summary>
        /// <param name="context"></param>
        private void RequestCrossdomain(HttpListenerContext context)
        {

            string responseString = "";

            try
            {
                log.Info("crossdomain.xml読み込み要求処理を開始しました。");

                // EntryAssembly（mainが書いているアセンブリを取得）
                string asmEntryAssembly = Assembly.GetEntryAssembly().Location;

                // EntryAssemblyからパス取得
                string exeDirPath = Path.GetDirectoryName(asmEntryAssembly);
                
                // exeと同じフォルダ内のcrossdomain.xmlファイルの文字列を取得
                string crossXmlPath = exeDirPath + "\\crossdomain.xml";

                // The file is looked up in the entry executable's folder, not in the current
                // working directory.
                if (System.IO.File.Exists(crossXmlPath) == true)
                {
                    // crossdomain.xmlの中身を全て読み込む
                    using (System.IO.StreamReader crossXmlFile =
                        new System.IO.StreamReader(crossXmlPath, Encoding.GetEncoding("Shift_JIS")))
                    {
                        // The file is decoded as Shift_JIS and then re-encoded as UTF-8 by
                        // SendResponse, so the bytes sent can differ from the bytes in the file.
                        responseString = crossXmlFile.ReadToEnd();
                    }

                    // 返送する
                    SendResponse(context.Response, responseString);
                }
                else
                {
                    log.Fatal("crossdomain.xmlが見つかりませんでした。");
                    // A missing file gives a 404 with an empty body, which the finally block sends
                    // by closing the response.
                    context.Response.StatusCode = 404;
                }
            }
            catch (Exception e)
            {
                log.Fatal(string.Format("crossdomain.xmlの読み込みに失敗しました={0}", e.Message));
                context.Response.StatusCode = 500;
            }
            finally
            {
                // 応答を返せなかった時も接続を閉じる
                context.Response.Close();
            }
            
        }


        /// <summary>
        /// カード情報取得要求
        /// </summary>
        /// <param name="context"></param>
        private void RequestCardInfo(HttpListenerContext context)
        {
            try
            {
                log.Info("カード読み込み要求処理を開始しました。");

                // ライブラリオープン 3回試行する
                string strRet = string.Empty;
                // Makes up to three open attempts. A NoConnect or OpenError result leaves
                // cardReaderStatus at NoConnect, so the next attempt first builds a new CardInfo.
                for (int xi = 0; xi < 3; xi++)
                {
                    // エラーならライブラリオープンをリトライ
                    strRet = string.Empty;
                    log.Info("ライブラリオープンを開始しました。");
                    strRet = OpenLibrary();
                    if (strRet == string.Empty)
                    {
                        break;
                    }
                    log.Fatal(string.Format("ライブラリオープン異常(再初期化)={0}", strRet));
                }

                // ライブラリオープンエラーなら、エラーを返送
                if (strRet != string.Empty)
                {
                    log.Fatal(string.Format("ライブラリオープン異常={0}", strRet));
                    // The open error still goes out with status 200, so clients tell it apart by
                    // the body text.
                    SendResponse(context.Response, LocalHostService.ERR_CARD_READER_OPEN);
                    return;
                }

                // カード情報読み込み
                strRet = ReadCardInfo();
                if (strRet != string.Empty)
                {
                    log.Error(string.Format("カード読込異常={0}", strRet));
                    // A failed poll, for example when no card is on the reader, produces this
                    // reply.
                    SendResponse(context.Response, LocalHostService.ERR_CARD_NOTHING);
                    return;
                }
                

                // 返送データ作成
                strRet = cardInfo.GetCyberneAllData();
                // A successful body is "CINFO," followed by allData, for example
                // "CINFO,IDM,B1,B2". The prefix is what separates card data from the error texts.
                log.Info(string.Format("カード読込情報={0}", strRet));

                // 返送する
                SendResponse(context.Response, "CINFO," + strRet);

            }
            finally
            {
                // カードリーダーのクローズ処理
                if (cardInfo != null)
                {
                    // The library is closed after every card request, whether the open or the read
                    // succeeded or not, so each request opens it again.
                    cardInfo.CloseLibrary();
                    log.Info("カード読み込み要求処理をクローズしました。");
                }
                log.Info("カード読み込み要求処理を終了しました。");
            }
        }

        /// <summary>
        /// ライブラリオープン
        /// </summary>
        /// <returns></returns>
        private string OpenLibrary()
        {

            string retStr = string.Empty;

            // Replaces cardInfo, and with it the reader object, so this open attempt runs on a new
            // reader.
            if (cardReaderStatus == ItFelica.Result.NoConnect)
            {
                log.Warn("未接続状態のため、カード情報再初期化");
                cardInfo = new CardInfo();
            }

            ItFelica.Result result; 
            result = cardInfo.OpenLibrary();

            switch (result)
            {
                // エラー文字列にマッピングする
                case ItFelica.Result.NoConnect:
                    retStr = "ICカードリーダーが接続されていません。:" + result;
                    cardReaderStatus = result;
                    break;
                case ItFelica.Result.OpenError:
                    retStr = "ライブラリのオープンに失敗しました。:" + result;
                    // OpenError is stored as NoConnect so that the following attempt rebuilds
                    // cardInfo instead of reopening the same reader object.
                    cardReaderStatus = ItFelica.Result.NoConnect;
                    break;
                // This case leaves cardReaderStatus unchanged and only checks the library version.
                case ItFelica.Result.SmartCard:
                    // Ver確認をここで実施

                    uint readerVersion = cardInfo.GetVersionNumber();

                    // バージョンNOチェック
                    if (readerVersion > 0 && readerVersion < 106)
                    {
                        // Versions 1 to 105 are refused: 105 gets this message, 106 passes, and 0
                        // is not refused.
                        retStr = "ICカードリーダーをバージョンアップしてください。:" + readerVersion;
                    }
                    break;
                default:
                    retStr = string.Empty;
                    // Any other result, such as Pasori, counts as success and becomes the stored
                    // status.
                    cardReaderStatus = result;
                    break;

            }

            return retStr;
        }

        /// <summary>
        /// カード情報読み込み
        /// </summary>
        /// <returns></returns>
        private string ReadCardInfo()
        {

            string retStr = string.Empty;
            
            // カード情報を読み込む
            bool result = cardInfo.ReadCyberne();
            if (result == false)
            {
                // A false from ReadCyberne maps to the same text that RequestCardInfo sends back
                // to the client.
                retStr = LocalHostService.ERR_CARD_NOTHING;
            }

            return retStr;
        }

        




        /// <summary>
        /// レスポンスを送信する
        /// </summary>
        /// <param name="response"></param>
        /// <param name="resString"></param>
        private void SendResponse(HttpListenerResponse response, string resString)
        {
            Encoding encoding = Encoding.UTF8;
            // ContentLength64 is set from the encoded byte count, not the string length. For
            // example, ten Japanese characters of three UTF-8 bytes each are sent as 30 bytes.
            byte[] buffer = encoding.GetBytes(resString);

            // The status is 200 for card data and for error texts alike.
            response.StatusCode = 200;
            response.ContentType = "text/plain";
            response.ContentLength64 = buffer.Length;
            response.ContentEncoding = encoding;
            response.OutputStream.Write(buffer, 0, buffer.Length);
            response.Close();

        }


        /// <summary>
        /// サーバーからのリクエスト受付処理。
        /// サーバーにレスポンスを送り返すため、処理を非同期で始める。
        /// </summary>
        private void EventRegistBeginGetContext()
        {
            this.listener.BeginGetContext(OnRequestReceive, this.listener);
        }

        /// <summary>
        /// リクエストURL種別判定
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private int Determine_URL(HttpListenerContext context)
        {
            string url = context.Request.RawUrl;
            
            // CompareTo is case-sensitive and compares the whole raw URL, so "/CrossDomain.xml" or
            // "/crossdomain.xml?x=1" lead to a card read.
            if (url.CompareTo(URL_CROSSDOMAIN) == 0)
            {
                return LocalHostService.PROC_CODE_CROSSDOMAIN;
            }
            
            // カード情報取得要求
            return 0;
        }




    }
}
