using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evdevo.BrisaRa
{
	/// <summary>
	/// One entry of the ExtensionConfigurations XML document. Settings hold per-installation values
	/// keyed by Name.
	/// </summary>
	public class ExtensionConfiguration
	{
		[XmlAttribute]
		public Guid ExtensionID { get; set; }

		[XmlAttribute]
		public bool IsEnabled { get; set; }

		[XmlAttribute]
		public string AuthorKey { get; set; }

		[XmlArrayItem("Setting")]
		public ExtensionConfigurationSetting[] Settings { get; set; }
	}

	public class ExtensionConfigurationSetting
	{
		[XmlAttribute]
		public string Name { get; set; }

		[XmlElement]
		public string Value { get; set; }
	}

	/// <summary>
	/// Deriving from List lets XmlSerializer read and write the root element as a plain list of
	/// ExtensionConfiguration entries.
	/// </summary>
	[XmlRoot("ExtensionConfigurations")]
	public class ExtensionConfigurationCollection : List<ExtensionConfiguration>
	{
	}
}
