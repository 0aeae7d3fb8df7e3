using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// One loaded set of resources. A pack loaded from a file named like "Name.Override.fr.resx"
    /// takes its precedence and culture from the name; other packs are Default and invariant.
    /// </summary>
    public class ResourcePack
    {
        public ResourcePack(Assembly assembly, Stream stream, List<KeyValuePair<string, object>> entries)
            : this(assembly, entries, ResourcePackPrecedence.Default, CultureInfo.InvariantCulture)
        {
        }

        public ResourcePack(Assembly assembly, List<KeyValuePair<string, object>> entries, ResourcePackPrecedence precedence, CultureInfo culture)
        {
            this.Assembly = assembly;
            this.Entries = entries.AssertArgumentNonNull();
            this.Precedence = precedence;
            this.Culture = culture;
        }

        public Assembly Assembly { get; private set; }
        public List<KeyValuePair<string, object>> Entries { get; private set; }
        public ResourcePackPrecedence Precedence { get; private set; }
        public CultureInfo Culture { get; private set; }
    }

    /// <summary>
    /// Looks resources up in the packs that derived classes load: for the current UI culture, an
    /// Override pack wins over a Default one, and a pack of the culture over one of its parents.
    /// The merged table is cached per culture until InvalidateCache. It is a ResourceManager, so
    /// it serves wherever one is asked for.
    /// </summary>
    public abstract class ResourceManagerEx : System.Resources.ResourceManager
    {
        readonly object syncLock = new object();
        List<ResourcePack> resourcePacks;
        Dictionary<CultureInfo, Dictionary<string, object>> cache = new Dictionary<CultureInfo, Dictionary<string, object>>();

        public abstract IEnumerable<ResourcePack> LoadResourcePacks();

        protected abstract List<KeyValuePair<string, object>> LoadResourcesFromFile(string filePath);

        protected virtual void OnCacheRefreshed()
        {
        }

        public void InvalidateCache()
        {
            lock (this.syncLock)
            {
                this.resourcePacks = null;
                this.cache = new Dictionary<CultureInfo, Dictionary<string, object>>();
            }
        }

        public ResourcePack LoadResourcePackFromFile(string filePath)
        {
            return this.LoadResourcePack(null, filePath);
        }

        public ResourcePack LoadResourcePack(Assembly assembly, string filePath)
        {
            ResourcePackPrecedence precedence = ResourcePackPrecedence.Default;
            CultureInfo culture = CultureInfo.InvariantCulture;

            // The parts between the base name and the extension name the precedence and culture.
            string[] nameParts = Path.GetFileNameWithoutExtension(filePath).Split('.');
            for (int i = 1; i < nameParts.Length; i++)
            {
                if (Enum.IsDefined(typeof(ResourcePackPrecedence), nameParts[i]))
                    precedence = (ResourcePackPrecedence)Enum.Parse(typeof(ResourcePackPrecedence), nameParts[i]);
                else
                    culture = Extensions.TrySafeNav(nameParts[i], n => CultureInfo.GetCultureInfo(n)) ?? culture;
            }

            return new ResourcePack(assembly, this.LoadResourcesFromFile(filePath), precedence, culture);
        }

        public override string GetString(string key)
        {
            return this.GetObject(key) as string;
        }

        public override object GetObject(string key)
        {
            object value;
            return this.GetResources(Thread.CurrentThread.CurrentUICulture).TryGetValue(key, out value) ? value : null;
        }

        Dictionary<string, object> GetResources(CultureInfo culture)
        {
            bool isRefreshed = false;
            Dictionary<string, object> resources;

            lock (this.syncLock)
            {
                if (!this.cache.TryGetValue(culture, out resources))
                {
                    if (this.resourcePacks == null)
                    {
                        this.resourcePacks = new List<ResourcePack>(this.LoadResourcePacks());
                        isRefreshed = true;
                    }

                    // Parents first, so the culture's own entries are written last.
                    List<CultureInfo> cultures = new List<CultureInfo>();
                    for (CultureInfo c = culture; ; c = c.Parent)
                    {
                        cultures.Insert(0, c);
                        if (c.Equals(CultureInfo.InvariantCulture) || c.Equals(c.Parent))
                            break;
                    }

                    resources = new Dictionary<string, object>();
                    foreach (ResourcePackPrecedence precedence in new[] { ResourcePackPrecedence.Default, ResourcePackPrecedence.Override })
                        foreach (CultureInfo c in cultures)
                            foreach (ResourcePack resourcePack in this.resourcePacks)
                                if (resourcePack.Precedence == precedence && resourcePack.Culture.Equals(c))
                                    foreach (KeyValuePair<string, object> entry in resourcePack.Entries)
                                        resources[entry.Key] = entry.Value;

                    this.cache[culture] = resources;
                }
            }

            if (isRefreshed)
                this.OnCacheRefreshed();

            return resources;
        }
    }
}
