/*
 * Both licensing errors share one base so callers can catch either. The acquisition error has a
 * fixed message, and the validation error carries the specific reason that LicenseManager stores
 * for each license.
 */
using System;

namespace Evdevo.BrisaRa {
	[Serializable]
	public class LicenseException : Exception {
		public LicenseException(string message) : base(message) { }
	}

	[Serializable]
	public sealed class LicenseAcquisitionException : LicenseException {
		public LicenseAcquisitionException() : base("Unable to acquire license. Check licensing configuration.") { }
	}

	[Serializable]
	public sealed class LicenseValidationException : LicenseException {
		public LicenseValidationException(string message) : base(message) { }
	}
}
