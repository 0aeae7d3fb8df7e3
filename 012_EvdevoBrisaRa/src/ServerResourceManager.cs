/*
 * Reads resx files into key/value lists and writes per-culture overrides. For each culture it
 * loads that culture's override file, applies the change to one key, and rewrites the whole file.
 */
using System.Linq;
using System.Resources;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Collections.Generic;

namespace Evdevo.BrisaRa
{
    public abstract class ServerResourceManager : ResourceManagerEx
    {
        private string baseWriteDirectoryPath;
        private string baseWriteFileName;

        protected ServerResourceManager(string baseWriteDirectoryPath, string baseWriteFileName)
        {
            this.baseWriteDirectoryPath = baseWriteDirectoryPath;
            this.baseWriteFileName = baseWriteFileName;
        }

        protected override List<KeyValuePair<string, object>> LoadResourcesFromFile(string filePath)
        {
            // Entry keys are cast to string, and values keep whatever type the reader produced.
            using (var resourceReader = new ResXResourceReader(filePath))
                return resourceReader.OfType<DictionaryEntry>().Select(de => Extensions.CreateKeyValuePair(de.Key.CastTo<string>(), de.Value)).ToList2();
        }

        public void SaveResourceOverride(string key, IEnumerable<KeyValuePair<CultureInfo, object>> valuesByCulture)
        {
            foreach (var valueByCulture in valuesByCulture.SafeEnumerate())
            {
                // The file name carries the Override precedence and the culture name; the invariant
                // culture has an empty name and gets no suffix, e.g. "Web.Override.resx" next to
                // "Web.Override.fr.resx".
                var resourceFileName = baseWriteFileName + "." + ResourcePackPrecedence.Override + (valueByCulture.Key.Name.Length == 0 ? string.Empty : "." + valueByCulture.Key.Name) + ".resx";
                var resourceFilePath = Path.Combine(baseWriteDirectoryPath, resourceFileName);

                SortedDictionary<string, object> resourcesByKey = null;
                try
                {
                    // A sorted copy keeps the keys in order when the file is rewritten.
                    resourcesByKey = LoadResourcesFromFile(resourceFilePath).ToDictionary2().SafeNav(d => new SortedDictionary<string, object>(d));
                }
                catch (FileNotFoundException)
                {
                    resourcesByKey = new SortedDictionary<string, object>();
                }

                // A null value removes the key, and the file is still rewritten even if that
                // leaves it empty.
                if (valueByCulture.Value == null)
                    resourcesByKey.Remove(key);
                else
                    resourcesByKey[key] = valueByCulture.Value;

                // The writer replaces the whole file with the merged set, so existing keys are
                // written back along with the change.
                using (var resourceWriter = new ResXResourceWriter(resourceFilePath))
                    foreach (var resourceByKey in resourcesByKey)
                        resourceWriter.AddResource(resourceByKey.Key, resourceByKey.Value);
            }
        }
    }
}
