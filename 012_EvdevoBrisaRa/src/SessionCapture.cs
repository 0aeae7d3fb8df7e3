/*
 * Holds one capture's identifier, desktop size, start and end times and content length,
 * serializable by data contract or as XML attributes.
 */
namespace Evdevo.BrisaRa
{
	using System;
	using System.Runtime.Serialization;
	using System.Xml.Serialization;

	/// <summary>
	/// The short contract names are the serialized names, so renaming any of them stops data
	/// written under the old names from being read back.
	/// </summary>
	[DataContract(Namespace = "Evdevo.BrisaRa", Name = "sc")]
	public class SessionCapture
	{
		[DataMember(Name = "id")]
		[XmlAttribute]
		public Guid CaptureID { get; set; }

		[DataMember(Name = "ds")]
		[XmlAttribute]
		public CoreSize DesktopSize { get; set; }

		[DataMember(Name = "st")]
		[XmlAttribute]
		public DateTime StartTime { get; set; }

		[DataMember(Name = "et")]
		[XmlAttribute]
		public DateTime EndTime { get; set; }

		[DataMember(Name = "cl")]
		[XmlAttribute]
		public long ContentLength { get; set; }
	}
}
