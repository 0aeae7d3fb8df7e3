/*
 * The private constructor makes Default the only instance callers can pass.
 */
namespace Evdevo.BrisaRa {
	public class LicenseAcquisitionParameters {
		LicenseAcquisitionParameters() {
		}

		public static readonly LicenseAcquisitionParameters Default = new LicenseAcquisitionParameters();
	}
}
