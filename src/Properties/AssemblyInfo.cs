// log4net reads log4net.config beside the program and writes IoTLoad.log there
[assembly: log4net.Config.XmlConfigurator(ConfigFile = "log4net.config")]
