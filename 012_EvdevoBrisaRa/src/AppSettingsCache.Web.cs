namespace Evdevo.BrisaRa {
	/// <summary>
	/// The web server's settings: setup, roles, resources and mail.
	/// </summary>
	public static partial class AppSettingsCache {
		/// <summary>Set once the setup wizard has created the first administrator.</summary>
		public static bool IsSetup { get { return AppSettings["IsSetup"].TryParseBool(); } }
		/// <summary>Lets other machines than this one reach the site before setup.</summary>
		public static bool AllowRemoteSetup { get { return AppSettings["AllowRemoteSetup"].TryParseBool(); } }
		public static string SetupPage { get { return AppSettings["SetupPage"]; } }
		/// <summary>Where a request for the setup page goes after setup; none refuses it.</summary>
		public static string AlreadySetupPage { get { return AppSettings["AlreadySetupPage"]; } }
		/// <summary>Request paths that are sent to the setup page before setup.</summary>
		public static string SetupRedirectFilter { get { return AppSettings["SetupRedirectFilter"]; } }
		public static string RoleFilePath { get { return AppSettings["RoleFilePath"]; } }
		public static string WebResourcesDirectoryPath { get { return AppSettings["WebResourcesDirectoryPath"]; } }
		public static bool SmtpEnableSsl { get { return AppSettings["SmtpEnableSsl"].TryParseBool(); } }
		/// <summary>Where a session event trigger's mail goes when it names no recipient.</summary>
		public static string DefaultMailToAddress { get { return AppSettings["DefaultMailToAddress"]; } }
	}
}
