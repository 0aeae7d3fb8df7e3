using System;
using System.Xml.Serialization;

namespace Evdevo.BrisaRa
{
	/// <summary>
	/// XmlSerializer form of an extension manifest. Settings declare names and defaults, and
	/// Components list the pieces a runtime loads.
	/// </summary>
	public class ExtensionManifest
	{
		[XmlElement]
		public string Version { get; set; }

		[XmlElement]
		public string Name { get; set; }

		[XmlElement]
		public string Author { get; set; }

		[XmlElement]
		public string ShortDescription { get; set; }

		[XmlElement]
		public bool IsTemplate { get; set; }

		[XmlArrayItem("Setting")]
		public ExtensionSetting[] Settings { get; set; }

		/// <summary>
		/// Every concrete component type must be listed here; without it XmlSerializer rejects that
		/// element inside Components.
		/// </summary>
		[XmlArrayItem(typeof(ClientScriptReference))]
		[XmlArrayItem(typeof(StyleSheetReference))]
		[XmlArrayItem(typeof(ClientScriptInitializer))]
		[XmlArrayItem(typeof(SessionEventTriggerDefinition))]
		[XmlArrayItem(typeof(ClientConfigFileDefinition))]
		[XmlArrayItem(typeof(WebServiceReference))]
		[XmlArrayItem(typeof(WebResourcesDefinition))]
		public ExtensionComponent[] Components { get; set; }
	}

	public class ExtensionSetting
	{
		[XmlAttribute]
		public string Name { get; set; }

		[XmlAttribute]
		public bool IsServerOnly { get; set; }

		[XmlElement]
		public string Description { get; set; }

		[XmlElement]
		public string DefaultValue { get; set; }
	}

	/// <summary>
	/// Version bounds stay as strings here and are parsed by ExtensionRuntimeComponent.Create, so a
	/// bad value becomes a LoadError rather than a deserialization failure.
	/// </summary>
	public class ExtensionComponent
	{
		[XmlAttribute]
		public string MinProductVersionInclusive { get; set; }

		[XmlAttribute]
		public string MaxProductVersionExclusive { get; set; }

		[XmlAttribute]
		public string SourceFile { get; set; }
	}

	public class StyleSheetReference : ExtensionComponent
	{
	}

	public class ClientScriptReference : ExtensionComponent
	{
	}

	public class ClientScriptInitializer : ExtensionComponent
	{
	}

	public class WebServiceReference : ExtensionComponent
	{
	}

	public class SessionEventTriggerDefinition : ExtensionComponent
	{
	}

	public class WebResourcesDefinition : ExtensionComponent
	{
	}

	public class ClientConfigFileDefinition : ExtensionComponent
	{
	}
}
