// Turns on the log4net configuration in the program's .exe.config.
[assembly: log4net.Config.XmlConfigurator(Watch = true)]
