using System;
using System.IO;
using System.Xml.Serialization;

namespace Evdevo.BrisaRa
{
	/// <summary>
	/// Returns a FileInfo for the component's file and checks only that the file exists; it does
	/// not read the contents.
	/// </summary>
	public class ClientConfigFileLoader : IExtensionComponentLoader<ClientConfigFileDefinition>
	{
		public object LoadRuntimeObject(ExtensionRuntime extensionRuntime, ExtensionComponent component, Type runtimeObjectType)
		{
			string physicalPath = extensionRuntime.GetComponentSourceFilePhysicalPath(component);
			FileInfo fileInfo = new FileInfo(physicalPath);

			if (!fileInfo.Exists)
			{
				throw new InvalidOperationException("File does not exist");
			}

			return fileInfo;
		}
	}

	public class LocalTextFileLoader : IExtensionComponentLoader<ClientScriptInitializer>
	{
		public object LoadRuntimeObject(ExtensionRuntime extensionRuntime, ExtensionComponent component, Type runtimeObjectType)
		{
			string physicalPath = extensionRuntime.GetComponentSourceFilePhysicalPath(component);

			return File.ReadAllText(physicalPath);
		}
	}

	/// <summary>
	/// Returns the virtual path rather than file contents, so the browser fetches style sheets and
	/// scripts itself.
	/// </summary>
	public class UrlReferenceLoader : IExtensionComponentLoader<StyleSheetReference>, IExtensionComponentLoader<ClientScriptReference>
	{
		public object LoadRuntimeObject(ExtensionRuntime extensionRuntime, ExtensionComponent component, Type runtimeObjectType)
		{
			return extensionRuntime.GetComponentSourceFileVirtualPath(component);
		}
	}

	/// <summary>
	/// Not bound to any component type by itself. A subclass picks the component through
	/// IExtensionComponentLoader&lt;X&gt; and the deserialized type through T.
	/// </summary>
	public class XmlSerializerLoader<T> : IExtensionComponentLoader
	{
		public object LoadRuntimeObject(ExtensionRuntime extensionRuntime, ExtensionComponent component, Type runtimeObjectType)
		{
			string physicalPath = extensionRuntime.GetComponentSourceFilePhysicalPath(component);

			var serializer = new XmlSerializer(typeof(T));
			using (var fs = File.OpenRead(physicalPath))
			{
				return serializer.Deserialize(fs);
			}
		}
	}

	public class SessionEventTriggerLoader : XmlSerializerLoader<SessionEventTriggerCollection>, IExtensionComponentLoader<SessionEventTriggerDefinition>
	{
	}
}
