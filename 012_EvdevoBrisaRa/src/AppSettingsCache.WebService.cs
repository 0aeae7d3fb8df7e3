namespace Evdevo.BrisaRa {
	/// <summary>
	/// The web services' settings.
	/// </summary>
	public static partial class AppSettingsCache {
		/// <summary>A regular expression of the origins (scheme://host[:port]) whose pages may call the web services from another site; none lets no other site.</summary>
		public static string AccessControlOriginFilter { get { return AppSettings["AccessControlOriginFilter"]; } }
	}
}
