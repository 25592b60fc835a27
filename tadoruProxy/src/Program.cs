/*
 * Process entry point. It logs the assembly version and the APPDATA variable, then passes one
 * LocalHostService to ServiceBase.Run, which hands it to the service control manager and blocks
 * while the service runs.
 */
using System;
using System.Reflection;
using System.ServiceProcess;
using log4net;

namespace tadoruProxy
{
    static class Program
    {
        /// <summary>
        /// ロガー宣言
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// メイン関数
        /// </summary>
        static void Main()
        {
            // ロガー呼び出し log4net.config作成
            log.Info(string.Format("tadoruProxyサービスプログラム開始 Ver.{0}．．．", Assembly.GetExecutingAssembly().GetName().Version));
            log.Info(string.Format("APPDATA={0}", Environment.GetEnvironmentVariable("APPDATA")));
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
			{
				new LocalHostService()
			};
            ServiceBase.Run(ServicesToRun);
        }   
    }
}
