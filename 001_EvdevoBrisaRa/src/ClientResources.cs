/*
 * Loads the client's string and object resources from two sources: `.resources` streams embedded
 * in the running assembly, and `Resources.*.resources` files in the assembly's directory.
 * ClientResourceManager turns each source into a ResourcePack. Its single shared Instance backs
 * the static ClientResources helpers, which look up a string and then convert or format it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;

namespace Evdevo.BrisaRa
{
    public class ClientResourceManager : ResourceManagerEx
    {
        public override IEnumerable<ResourcePack> LoadResourcePacks()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            // Embedded packs are yielded before disk files. Because this is an iterator, each
            // stream is disposed only when the caller advances past its pack, so the entries are
            // read into a list before the yield.
            foreach (string resourceName in assembly.GetManifestResourceNames().Where(c => c.EndsWith(".resources")))
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                    yield return new ResourcePack(assembly, stream, LoadResourcesFromStream(stream));

            FileInfo assemblyFile = new FileInfo(assembly.Location);
            // The pattern matches names such as `Resources.fr.resources`.
            FileInfo[] resourceFiles = assemblyFile.Directory.GetFiles("Resources.*.resources");

            foreach (FileInfo resourceFile in resourceFiles)
                yield return LoadResourcePack(assembly, resourceFile.FullName);
        }

        protected override List<KeyValuePair<string, object>> LoadResourcesFromFile(string filePath)
        {
            using (FileStream stream = File.OpenRead(filePath))
            {
                MemoryStream memoryStream = new MemoryStream();

                stream.WriteTo(memoryStream);
                // The copy leaves the position at the end of the data, so it is rewound or the
                // reader would find nothing to read.
                memoryStream.Position = 0;

                return LoadResourcesFromStream(memoryStream);
            }
        }

        List<KeyValuePair<string, object>> LoadResourcesFromStream(Stream stream)
        {
            // Reads both plain and preserialized .resources (the build embeds images preserialized).
            using (IResourceReader reader = new System.Resources.Extensions.DeserializingResourceReader(stream))
                return reader.OfType<DictionaryEntry>().Select(de => Extensions.CreateKeyValuePair((string)de.Key, de.Value)).ToList();
        }

        public static readonly ClientResourceManager Instance = new ClientResourceManager();
    }

    public static class ClientResources
    {
        public static string GetString(string key)
        {
            return ClientResourceManager.Instance.GetString(key);
        }

        public static object GetObject(string key)
        {
            return ClientResourceManager.Instance.GetObject(key);
        }

        public static bool GetBoolean(string name)
        {
            string resource = ClientResourceManager.Instance.GetString(name);

            return resource.TryParseBool();
        }

        public static double GetDouble(string name)
        {
            string resource = ClientResourceManager.Instance.GetString(name);

            return resource.TryParseDouble();
        }

        public static long GetInt64(string name)
        {
            string resource = ClientResourceManager.Instance.GetString(name);

            return resource.TryParseInt64();
        }

        public static string TryFormatString(string name, params object[] parameters)
        {
            string resource = ClientResourceManager.Instance.GetString(name);

            // A null or empty resource is returned unchanged, without formatting.
            if (string.IsNullOrEmpty(resource))
                return resource;

            // If the placeholders don't fit the parameters, `string.Format` throws. The raw text
            // is returned instead, so `"{0} of {1}"` with one parameter yields `"{0} of {1}"`.
            try
            {
                return string.Format(resource, parameters);
            }
            catch
            {
                return resource;
            }
        }
    }

}
