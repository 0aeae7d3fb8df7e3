using System.Web.Configuration;

namespace Evdevo.BrisaRa {
	public static partial class WebConfigurationManager {
		public static AuthenticationMode AuthenticationMode {
			get { return GetSection<AuthenticationSection>().Mode; }
		}
	}
}
