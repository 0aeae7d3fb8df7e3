/*
 * Pairs an envelope with its latest validation error (null when valid) and a lazily created map
 * from acquired instance IDs to their acquisition parameters.
 */
using System;
using System.Collections.Generic;

namespace Evdevo.BrisaRa {
	[Serializable]
	public sealed class LicenseRuntime {
		Dictionary<Guid, LicenseAcquisitionParameters> instanceMap;

		public LicenseEnvelope LicenseEnvelope { get; set; }
		public string ValidationErrorMessage { get; set; }
		public Dictionary<Guid, LicenseAcquisitionParameters> InstanceMap { get { return instanceMap ?? (instanceMap = new Dictionary<Guid, LicenseAcquisitionParameters>()); } }
	}
}
