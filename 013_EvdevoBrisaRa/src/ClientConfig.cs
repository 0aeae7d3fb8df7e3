using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Web;
using System.Web.Caching;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// The clients' configuration: the .resx files in App_ClientConfig (Client.resx and the
    /// overrides Client.Override.resx, Client.Override.fr.resx, ...). The server reads items from
    /// it, and hands each file to the clients as an attachment in the form each client reads:
    /// "Resources.Override.fr.resources" for the Windows client (it loads Resources.*.resources
    /// beside itself), "Resources.Override.fr.properties" for the Java one.
    /// </summary>
    public class ClientConfig : ServerResourceManager
    {
        const string DirectoryName = "App_ClientConfig";
        const string BaseFileName = "Client";
        const string AttachmentBaseName = "Resources";

        public static readonly ClientConfig Instance = new ClientConfig();

        public ClientConfig() : base(DirectoryName.GetAppDomainRelativePath(), BaseFileName) {}

        public static T GetItem<T>(ClientConfigKey key)
        {
            return GetItem<T>(key.ToString());
        }

        public static T GetItem<T>(string key)
        {
            return (T)Instance.GetObject(key);
        }

        /// <summary>
        /// Each configuration file once per client form the client types ask for, keyed by the
        /// file name the client takes it under.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, byte[]>> GetAttachments(params ClientType[] clientTypes)
        {
            var isJavaForms = clientTypes.Select(ct => ct == ClientType.Guest || ct == ClientType.JavaDirect).Distinct();

            foreach (var isJava in isJavaForms)
                foreach (var file in GetFiles())
                    yield return Extensions.CreateKeyValuePair(GetAttachmentName(file.Name, isJava ? ".properties" : ".resources"), isJava ? GetPropertiesBytes(file.FullName) : GetResourcesBytes(file.FullName));
        }

        /// <summary>
        /// "Client.Override.fr.resx" gives "Resources.Override.fr" plus the extension; the file of
        /// defaults ("Client.resx") gives "Resources.Default", so the client's pattern finds it.
        /// </summary>
        static string GetAttachmentName(string fileName, string extension)
        {
            var nameParts = Path.GetFileNameWithoutExtension(fileName).Split('.').Skip(1).ToList();
            if (nameParts.Count == 0)
                nameParts.Add(ResourcePackPrecedence.Default.ToString());

            return AttachmentBaseName + "." + string.Join(".", nameParts) + extension;
        }

        static byte[] GetResourcesBytes(string resXFilePath)
        {
            var stream = new MemoryStream();
            using (var reader = new ResXResourceReader(resXFilePath))
            using (var writer = new ResourceWriter(stream))
            {
                foreach (DictionaryEntry entry in reader)
                    writer.AddResource((string)entry.Key, entry.Value);
                writer.Generate();
                return stream.ToArray();
            }
        }

        static byte[] GetPropertiesBytes(string resXFilePath)
        {
            var stream = new MemoryStream();
            ServerExtensions.WriteResXToProperties(resXFilePath, stream);
            return stream.ToArray();
        }

        static IEnumerable<FileInfo> GetFiles()
        {
            return DirectoryName.GetAppDomainRelativePath().GetNonHiddenFileSystemObjectsIfDirectoryExists().OfType<FileInfo>().Where(f => f.Name.StartsWith(BaseFileName + ".", StringComparison.OrdinalIgnoreCase) && f.Extension.Equals(".resx", StringComparison.OrdinalIgnoreCase));
        }

        protected override void OnCacheRefreshed()
        {
            base.OnCacheRefreshed();
            // As the web resources: a sentinel whose removal (the folder changed) invalidates the
            // cache.
            HttpRuntime.Cache.Insert(Guid.NewGuid().ToString(), new object(), new CacheDependency(DirectoryName.GetAppDomainRelativePath()), Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.NotRemovable, (a, b, c) => InvalidateCache());
        }

        public override IEnumerable<ResourcePack> LoadResourcePacks()
        {
            foreach (var file in GetFiles())
                yield return LoadResourcePackFromFile(file.FullName);
        }
    }
}
