using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Caching;
using System.Web.Hosting;

namespace Evdevo.BrisaRa
{
	/// <summary>
	/// One installed extension: the folder ~/App_Extensions/&lt;extension id&gt;/ holding its
	/// Manifest.xml and the components' source files. It is active when its entry in
	/// ~/App_Data/ExtensionConfiguration.xml enables it. The runtimes are read once and kept in
	/// the cache until the folder or the configuration changes.
	/// </summary>
	public class ExtensionRuntime
	{
		const string ExtensionsDirectoryVirtualPath = "~/App_Extensions";
		const string ExtensionConfigurationFileVirtualPath = "~/App_Data/ExtensionConfiguration.xml";
		const string ManifestFileName = "Manifest.xml";
		static readonly string CacheKey = typeof(ExtensionRuntime).FullName;

		List<ExtensionRuntimeComponent> components;

		ExtensionRuntime(Guid extensionID, ExtensionManifest manifest, ExtensionConfiguration configuration)
		{
			ExtensionID = extensionID;
			Manifest = manifest;
			Configuration = configuration;
			Status = configuration != null && configuration.IsEnabled ? ExtensionRuntimeStatus.Active : ExtensionRuntimeStatus.Disabled;
			components = (manifest.Components ?? new ExtensionComponent[0]).Select(c => ExtensionRuntimeComponent.Create(c)).ToList();
		}

		public Guid ExtensionID { get; private set; }

		public ExtensionManifest Manifest { get; private set; }

		public ExtensionConfiguration Configuration { get; private set; }

		public ExtensionRuntimeStatus Status { get; private set; }

		public string LoadMessage { get; private set; }

		public static IEnumerable<ExtensionRuntime> GetActiveExtensionRuntimes()
		{
			return GetExtensionRuntimes().Where(er => er.Status == ExtensionRuntimeStatus.Active);
		}

		/// <summary>
		/// The runtime objects of type TObject that the active components of type TComponent load,
		/// extension by extension; a component that fails to load gives none.
		/// </summary>
		public static IEnumerable<TObject> GetActiveRuntimeObjects<TComponent, TObject>() where TObject : class
		{
			return GetActiveExtensionRuntimes()
				.SelectMany(er => er.components
					.Where(c => c.IsComponentOfType<TComponent>() && c.Status == ExtensionRuntimeStatus.Active)
					.Select(c => c.TryGetRuntimeObject<TObject>(er)))
				.Where(o => o != null)
				.ToList();
		}

		public static CacheDependency CreateCacheDependency()
		{
			return new CacheDependency(new[] { HostingEnvironment.MapPath(ExtensionsDirectoryVirtualPath), HostingEnvironment.MapPath(ExtensionConfigurationFileVirtualPath) });
		}

		static List<ExtensionRuntime> GetExtensionRuntimes()
		{
			var extensionRuntimes = HttpRuntime.Cache[CacheKey] as List<ExtensionRuntime>;

			if (extensionRuntimes == null)
			{
				var cacheDependency = CreateCacheDependency();
				var configurations = ServerExtensions.TryXmlLoad<ExtensionConfigurationCollection>(HostingEnvironment.MapPath(ExtensionConfigurationFileVirtualPath)) ?? new ExtensionConfigurationCollection();

				extensionRuntimes = new List<ExtensionRuntime>();

				var extensionsDirectory = new DirectoryInfo(HostingEnvironment.MapPath(ExtensionsDirectoryVirtualPath));
				if (extensionsDirectory.Exists)
					foreach (var extensionDirectory in extensionsDirectory.GetDirectories())
					{
						Guid extensionID;
						ExtensionManifest manifest;

						if (Guid.TryParse(extensionDirectory.Name, out extensionID) && (manifest = ServerExtensions.TryXmlLoad<ExtensionManifest>(Path.Combine(extensionDirectory.FullName, ManifestFileName))) != null)
							extensionRuntimes.Add(new ExtensionRuntime(extensionID, manifest, configurations.FirstOrDefault(c => c.ExtensionID == extensionID)));
					}

				HttpRuntime.Cache.Insert(CacheKey, extensionRuntimes, cacheDependency);
			}

			return extensionRuntimes;
		}

		public string GetComponentSourceFileVirtualPath(ExtensionComponent component)
		{
			return VirtualPathUtility.ToAbsolute(ExtensionsDirectoryVirtualPath + "/" + ExtensionID + "/" + component.SourceFile);
		}

		public string GetComponentSourceFilePhysicalPath(ExtensionComponent component)
		{
			return HostingEnvironment.MapPath(GetComponentSourceFileVirtualPath(component));
		}

		/// <summary>
		/// The value of each setting the manifest declares by name: the installation's configured
		/// value, else the manifest's default. Server-only settings come only when asked for.
		/// </summary>
		public Dictionary<string, string> GetSettingValues(bool includeServerOnly)
		{
			var configurationSettings = Configuration == null || Configuration.Settings == null ? new ExtensionConfigurationSetting[0] : Configuration.Settings;

			return (Manifest.Settings ?? new ExtensionSetting[0])
				.Where(s => includeServerOnly || !s.IsServerOnly)
				.ToDictionary(s => s.Name, s => configurationSettings.Where(cs => cs.Name == s.Name).Select(cs => cs.Value).FirstOrDefault() ?? s.DefaultValue);
		}

		/// <summary>
		/// A component that fails to load takes its extension out of service; only the first
		/// message is kept.
		/// </summary>
		public bool TrySetLoadError(string message)
		{
			if (Status != ExtensionRuntimeStatus.Active)
				return false;

			Status = ExtensionRuntimeStatus.LoadError;
			LoadMessage = message;
			return true;
		}
	}
}
