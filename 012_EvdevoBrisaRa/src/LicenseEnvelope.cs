/*
 * Gives the license file its Licenses root element and a concrete envelope type over License for
 * XML serialization.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evdevo.BrisaRa {
	[XmlRoot("Licenses")]
	public sealed class LicenseEnvelopeCollection : List<LicenseEnvelope> { }

	[Serializable]
	public sealed class LicenseEnvelope : Envelope<License> { }
}
