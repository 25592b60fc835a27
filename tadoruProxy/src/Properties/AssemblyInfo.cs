// log4net の設定は exe と同じフォルダの log4net.config から読む
[assembly: log4net.Config.XmlConfigurator(ConfigFile = "log4net.config", Watch = true)]
