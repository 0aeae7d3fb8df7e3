using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;

namespace Evdevo.BrisaRa {
	/// <summary>
	/// The appSettings of web.config at the install root, read once per domain. The services'
	/// domains and the web server's have web.config as their configuration file, and a change to
	/// it restarts them; the program's own domain, configured by Bin/Server.exe.config, loads
	/// web.config from the parent folder of Bin.
	/// </summary>
	public static partial class AppSettingsCache {
		static NameValueCollection appSettings;

		public static NameValueCollection AppSettings {
			get { return appSettings ?? (appSettings = LoadAppSettings()); }
		}

		static NameValueCollection LoadAppSettings() {
			var configurationFilePath = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
			if (string.Equals(Path.GetFileName(configurationFilePath), ServerConstants.ConfigurationFileName, StringComparison.OrdinalIgnoreCase))
				return ConfigurationManager.AppSettings;
			var installRootPath = Path.GetDirectoryName(Path.GetDirectoryName(configurationFilePath));
			return Singleton<ServerToolkit>.Instance.LoadConfigurationFileAppSettings(Path.Combine(installRootPath, ServerConstants.ConfigurationFileName));
		}

		public static string LicenseFilePath { get { return AppSettings["LicenseFilePath"]; } }
		public static string NetworkTimeServer { get { return AppSettings["NetworkTimeServer"]; } }
		public static string RouterDescriptionUri { get { return AppSettings["RouterDescriptionUri"]; } }
	}
}
