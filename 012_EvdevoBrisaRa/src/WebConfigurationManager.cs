using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web.Hosting;

namespace Evdevo.BrisaRa {
	/// <summary>
	/// Configuration sections by type: the section's path is looked up among the sections the
	/// configuration declares. Within this namespace it stands for the framework class, so it also
	/// reads a section by path.
	/// </summary>
	public static partial class WebConfigurationManager {
		static readonly Dictionary<Type, string> sectionPaths = new Dictionary<Type, string>();

		public static object GetSection(string sectionName) {
			return System.Web.Configuration.WebConfigurationManager.GetSection(sectionName);
		}

		public static T GetSection<T>() where T : ConfigurationSection {
			lock (sectionPaths) {
				string sectionPath;
				if (!sectionPaths.TryGetValue(typeof(T), out sectionPath))
					sectionPaths[typeof(T)] = sectionPath = FindSectionPath(OpenConfiguration().SectionGroups, typeof(T)).AssertNonNull();
				return (T)GetSection(sectionPath);
			}
		}

		static Configuration OpenConfiguration() {
			return HostingEnvironment.IsHosted
				? System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration(HostingEnvironment.ApplicationVirtualPath)
				: ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
		}

		static string FindSectionPath(ConfigurationSectionGroupCollection sectionGroups, Type sectionType) {
			// By index: Mono enumerates these collections' names, not their items.
			for (int g = 0; g < sectionGroups.Count; g++) {
				var sectionGroup = sectionGroups[g];
				for (int i = 0; i < sectionGroup.Sections.Count; i++) {
					// A section the runtime can't create (a type it lacks) is skipped.
					var section = sectionGroup.Sections.TrySafeNav(s => s[i]);
					// The path is made from the group's (Mono gives a section only its own name there,
					// and the group a leading slash).
					if (section != null && section.GetType() == sectionType) return sectionGroup.SectionGroupName.TrimStart('/') + "/" + section.SectionInformation.Name;
				}
				var sectionPath = FindSectionPath(sectionGroup.SectionGroups, sectionType);
				if (sectionPath != null) return sectionPath;
			}
			return null;
		}
	}
}
