/*
 * Picked up by installer tools through RunInstaller(true). It registers the service as tadoruProxy
 * under the LocalService account with automatic start. Before installing, it removes any existing
 * service with the same name, and after the commit it starts the service, so a reinstall replaces
 * and restarts it without manual steps.
 */
using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;
using System;

namespace tadoruProxy
{
	/// <summary>
	/// serviceをプロジェクトに残してprojectinstallerも同時にプロジェクトに追加する。
	/// projectinstallerはserviceのなかでクリックして右クリックのメニューから「コンポーネントの追加」でprojectinstallerを選ぶ。
	/// 
	/// デザインを編集してService1.cs上で右クリックして「画面上でデザインする」でデザイン編集。
    /// 
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		private System.ComponentModel.IContainer components = null;
		private ServiceProcessInstaller serviceProcessInstaller1;
		private ServiceInstaller serviceInstaller1;
 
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
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalService;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.ServiceName = "tadoruProxy";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_AfterInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

		}	
        #region ユーザ定義

        public ProjectInstaller()
        {
            InitializeComponent();
        }


        /// <summary>
        /// インストールする前に呼ばれる
        /// 既にインストールされている場合にはアンインストールを行う
        /// </summary>
        /// <param name="savedState"></param>
        protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);
            try
            {
                // The name check ignores case, so an existing "TadoruProxy" also triggers the
                // uninstall.
                if (ServiceExists(serviceInstaller1.ServiceName))
                {
                    // The uninstall runs only when the install context has parameters, because it
                    // takes the assembly to remove from "assemblypath".
                    if (this.Context.Parameters.Count > 0)
                    {
                        //InstallUtilを使用してサービスをアンインストールする
                        string[] args = { "/u", this.Context.Parameters["assemblypath"] };
                        // Calls the installer helper with "/u" and the assembly path to remove the
                        // registered service.
                        System.Configuration.Install.ManagedInstallerClass.InstallHelper(args);
                    }
                }
            }
            catch (Exception e)
            {
                // A failed uninstall is only logged, and the install continues.
                this.Context.LogMessage(e.Message);
            }
        }

        /// <summary>
        /// インストール完了後に呼ばれる　サービスを開始する
        /// </summary>
        /// <param name="savedState"></param>
        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);
            //プロジェクトインストールに登録されているServiceNameを指定
            System.ServiceProcess.ServiceController ctrl = new System.ServiceProcess.ServiceController();
            ctrl.ServiceName = serviceInstaller1.ServiceName;
            // Starts the service right after the commit, so OnStart runs and the listener opens
            // without a reboot. A failure to start is thrown out of Commit.
            ctrl.Start();
            ctrl.Close();
        }

        #region

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {

        }
        #endregion

        #endregion

        /// <summary>
        /// 既にサービスが存在しているか確認にする
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public static bool ServiceExists(string serviceName)
        {
            bool serviceResult = false;
            //既にインストールされているサービスの名称を取得する
            System.ServiceProcess.ServiceController[] controller = System.ServiceProcess.ServiceController.GetServices();

            //指定したサービスが既に登録されているかを確認する
            foreach (System.ServiceProcess.ServiceController sc in controller)
            {
                // Compares names ignoring case and stops at the first match.
                if (String.Compare(sc.ServiceName, serviceName, true) == 0)
                {
                    serviceResult = true;
                    break;
                }
            }

            return serviceResult;
        }
	}
}
