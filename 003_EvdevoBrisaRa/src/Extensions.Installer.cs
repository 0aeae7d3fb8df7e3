using System;
using System.Collections.Specialized;
using System.IO;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Helpers the installer actions (005) and the launch parameters use.
    /// </summary>
    public static partial class Extensions
    {
        /// <summary>
        /// Runs the procedure on the value unless it is null.
        /// </summary>
        public static void SafeDo<T>(this T value, Proc<T> proc)
        {
            if (value != null)
                proc(value);
        }

        /// <summary>
        /// Parses "?a=1&amp;b=2" (the "?" is optional) into a collection; a key may repeat, "+" is a
        /// space and %XX escapes are decoded. A part without "=" is a value with a null key.
        /// </summary>
        public static NameValueCollection DecodeQueryString(this string queryString)
        {
            var collection = new NameValueCollection();

            foreach (var part in queryString.TrimStart('?').Split('&'))
            {
                if (part.Length == 0)
                    continue;

                var index = part.IndexOf('=');
                var key = index < 0 ? null : DecodeQueryStringComponent(part.Substring(0, index));
                var value = DecodeQueryStringComponent(index < 0 ? part : part.Substring(index + 1));

                collection.Add(key, value);
            }

            return collection;
        }

        static string DecodeQueryStringComponent(string component)
        {
            return Uri.UnescapeDataString(component.Replace('+', ' '));
        }

        /// <summary>
        /// The path of the file or folder relative to the base folder, with this system's separator.
        /// </summary>
        public static string GetRelativePath(string basePath, string path)
        {
            var baseFullPath = Path.GetFullPath(basePath);

            if (!baseFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFullPath += Path.DirectorySeparatorChar;

            var relativeUri = new Uri(baseFullPath).MakeRelativeUri(new Uri(Path.GetFullPath(path)));

            return Uri.UnescapeDataString(relativeUri.ToString()).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Creates the folder, and any missing parents, unless it is already there.
        /// </summary>
        public static void EnsureDirectoryExists(this string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
                Directory.CreateDirectory(directoryPath);
        }
    }
}
