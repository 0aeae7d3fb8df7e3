/*
 * Carries what Validate needs: the other licenses, the product version and a validation time
 * fetched once per instance. DateTime.MinValue marks the time as not yet fetched.
 */
using System;
using System.Collections.Generic;

namespace Evdevo.BrisaRa {
	public sealed class LicenseValidationParameters {
		private DateTime validationTime;

		public LicenseValidationParameters(IEnumerable<License> otherLicenses, Version productVersion) {
			OtherLicenses = otherLicenses.AssertArgumentNonNull();
			ProductVersion = productVersion;
		}

		public IEnumerable<License> OtherLicenses { get; private set; }
		public Version ProductVersion { get; private set; }

		public DateTime ValidationTime {
			get {
				// Asks the network time with a two-second timeout. Any failure is traced and falls
				// back to the current UTC time, so validation never fails for lack of a time
				// source.
				if (validationTime == DateTime.MinValue) {
					try {
						var timeout = TimeSpan.FromSeconds(2);
						validationTime = ServerExtensions.GetNetworkTime(timeout);
					} catch (Exception ex) {
						TypeTrace<Exception>.TraceException(ex);
						validationTime = DateTime.UtcNow;
					}
				}
				return validationTime;
			}
		}
	}
}
