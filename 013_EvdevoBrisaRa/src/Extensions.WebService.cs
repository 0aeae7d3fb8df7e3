using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// The helpers the web service, the style sheet handler and the long poll call.
    /// </summary>
    public static partial class Extensions
    {
        /// <summary>
        /// Adds the item, creating the list when it is null; true when the list was created.
        /// </summary>
        public static bool AddSafe<T>(ref IList<T> list, T item)
        {
            var isCreated = list == null;
            if (isCreated)
                list = new List<T>();
            list.Add(item);
            return isCreated;
        }

        /// <summary>
        /// Leaves the monitor held on the object until the returned value is disposed, which
        /// enters it again.
        /// </summary>
        public static IDisposable MonitorUnlock(this object syncLock)
        {
            Monitor.Exit(syncLock);
            return new MonitorRelock(syncLock);
        }

        sealed class MonitorRelock : IDisposable
        {
            readonly object syncLock;

            public MonitorRelock(object syncLock)
            {
                this.syncLock = syncLock;
            }

            public void Dispose()
            {
                Monitor.Enter(syncLock);
            }
        }

        /// <summary>
        /// The type's name without its namespace, generic arguments written out: "List<String>".
        /// </summary>
        public static string GetName(this Type type)
        {
            if (!type.IsGenericType)
                return type.Name;

            return type.Name.Substring(0, type.Name.IndexOf('`')) + "<" + type.GetGenericArguments().Select(t => t.GetName()).Join(", ") + ">";
        }

        /// <summary>
        /// Pairs the items of both sequences by position, up to the shorter one.
        /// </summary>
        public static IEnumerable<TResult> SelectCombine<T1, T2, TResult>(this IEnumerable<T1> items, IEnumerable<T2> otherItems, Func<T1, T2, TResult> selector)
        {
            return items.Zip(otherItems, (a, b) => selector(a, b));
        }

        public static string Replace(this string text, Regex regex, Func<Match, string> evaluator)
        {
            return regex.Replace(text, m => evaluator(m));
        }

        /// <summary>
        /// The content type from the leading bytes of the common image and font formats.
        /// </summary>
        public static string GuessContentType(this byte[] bytes)
        {
            Func<string, bool> startsWith = s => bytes.Length >= s.Length && Enumerable.Range(0, s.Length).All(i => bytes[i] == s[i]);

            if (startsWith("\x89PNG"))
                return "image/png";
            if (startsWith("GIF8"))
                return "image/gif";
            if (startsWith("\xFF\xD8\xFF"))
                return "image/jpeg";
            if (startsWith("\0\0\x01\0"))
                return "image/x-icon";
            if (startsWith("BM"))
                return "image/bmp";
            if (startsWith("wOFF"))
                return "application/font-woff";
            if (startsWith("<svg") || startsWith("<?xml"))
                return "image/svg+xml";

            return "application/octet-stream";
        }

        /// <summary>
        /// The URL with the name/value pairs (name, value, name, value, ...) added to its query
        /// string.
        /// </summary>
        public static string EncodeUrl(this string url, params object[] nameValuePairs)
        {
            var builder = new StringBuilder(url);
            for (var i = 0; i + 1 < nameValuePairs.Length; i += 2)
                builder.Append(i == 0 && !url.Contains("?") ? '?' : '&').Append(HttpUtility.UrlEncode(Convert.ToString(nameValuePairs[i]))).Append('=').Append(HttpUtility.UrlEncode(Convert.ToString(nameValuePairs[i + 1])));
            return builder.ToString();
        }

        /// <summary>
        /// The physical path of an application path ("~/a", "/a").
        /// </summary>
        public static string MapPath(this string virtualPath)
        {
            return HostingEnvironment.MapPath(virtualPath);
        }

        /// <summary>
        /// An application path ("~/a", "/a") is mapped through the application; any other path is
        /// taken relative to the given directory.
        /// </summary>
        public static string MapPath(this string path, string baseDirectoryPath)
        {
            if (path.StartsWith("~") || path.StartsWith("/"))
                return path.MapPath();

            return Path.Combine(baseDirectoryPath, path.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// The full path, which must lie inside the parent directory, or a SecurityException.
        /// </summary>
        public static string NormalizeAndDemandInParentPath(this string parentPath, string path)
        {
            var fullParentPath = Path.GetFullPath(parentPath).EnsureEndsWithChar(Path.DirectorySeparatorChar);
            var fullPath = Path.GetFullPath(path);

            if (!fullPath.StartsWith(fullParentPath, StringComparison.OrdinalIgnoreCase))
                throw new SecurityException("Path is outside of parent path");

            return fullPath;
        }

        public static string EnsureEndsWithChar(this string text, char c)
        {
            return text.Length != 0 && text[text.Length - 1] == c ? text : text + c;
        }
    }
}
