using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// The helpers the web part calls on sequences, strings and bytes.
    /// </summary>
    public static partial class Extensions
    {
        public static T CastTo<T>(this object value)
        {
            return (T)value;
        }

        /// <summary>
        /// The value as T, or null when it is null or of another type.
        /// </summary>
        public static T? AsNullable<T>(this object value) where T : struct
        {
            return value is T ? (T?)(T)value : null;
        }

        public static IEnumerable<T> SafeEnumerate<T>(this IEnumerable<T> items)
        {
            return items ?? new T[0];
        }

        public static IEnumerable<T> Cast2<T>(this IEnumerable items)
        {
            foreach (object item in items)
                yield return (T)item;
        }

        public static List<T> ToList2<T>(this IEnumerable<T> items)
        {
            return new List<T>(items);
        }

        public static Dictionary<TKey, TValue> ToDictionary2<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            var dictionary = new Dictionary<TKey, TValue>();
            foreach (var item in items)
                dictionary[item.Key] = item.Value;
            return dictionary;
        }

        public static void ForEach<T>(this IEnumerable<T> items, Proc<T> proc)
        {
            foreach (T item in items)
                proc(item);
        }

        /// <summary>
        /// An item whose selector throws gives the default value instead.
        /// </summary>
        public static IEnumerable<TResult> TrySelect<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector)
        {
            foreach (T item in items)
            {
                TResult result;
                try
                {
                    result = selector(item);
                }
                catch
                {
                    result = default(TResult);
                }
                yield return result;
            }
        }

        /// <summary>
        /// The item, then (depth first) the descendants of each item that descendIntoPredicate
        /// allows (all when it is null).
        /// </summary>
        public static IEnumerable<T> GetDescendents<T>(this T item, Func<T, IEnumerable<T>> childrenGetter, bool includeSelf, Func<T, bool> descendIntoPredicate)
        {
            if (includeSelf)
                yield return item;

            if (descendIntoPredicate == null || descendIntoPredicate(item))
                foreach (T child in childrenGetter(item))
                    foreach (T descendent in child.GetDescendents(childrenGetter, true, descendIntoPredicate))
                        yield return descendent;
        }

        public static string Join(this IEnumerable<string> values, string separator)
        {
            return string.Join(separator, values);
        }

        public static string FormatV(this string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        /// <summary>
        /// The match of the pattern in the text, or null when there is none.
        /// </summary>
        public static System.Text.RegularExpressions.Match Match(this string text, string pattern)
        {
            var match = Regex.Match(text, pattern);
            return match.Success ? match : null;
        }

        /// <summary>
        /// The URL with the parameters added to its query string.
        /// </summary>
        public static string EncodeUrl(this string url, NameValueCollection parameters)
        {
            if (parameters == null || parameters.Count == 0)
                return url;

            return url + (url.Contains("?") ? "&" : "?") + string.Join("&", parameters.AllKeys.Select(k => HttpUtility.UrlEncode(k) + "=" + HttpUtility.UrlEncode(parameters[k])));
        }

        /// <summary>
        /// "user:password" (with parseDomain, "domain\user:password") as credentials; null when
        /// there is no colon.
        /// </summary>
        public static NetworkCredential ParseCredentialsString(this string text, bool parseDomain)
        {
            var colonIndex = text == null ? -1 : text.IndexOf(':');
            if (colonIndex == -1)
                return null;

            var userName = text.Substring(0, colonIndex);
            var password = text.Substring(colonIndex + 1);
            var backslashIndex = parseDomain ? userName.IndexOf('\\') : -1;

            return backslashIndex == -1
                ? new NetworkCredential(userName, password)
                : new NetworkCredential(userName.Substring(backslashIndex + 1), password, userName.Substring(0, backslashIndex));
        }

        /// <summary>
        /// RFC 4648 base32 (A-Z, 2-7), case-insensitive; padding, spaces and dashes are skipped.
        /// </summary>
        public static byte[] ParseBase32String(this string text)
        {
            const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

            var bytes = new List<byte>();
            int buffer = 0, bitCount = 0;

            foreach (char c in text.ToUpperInvariant())
            {
                if (c == '=' || c == ' ' || c == '-')
                    continue;

                var value = Alphabet.IndexOf(c);
                if (value == -1)
                    throw new FormatException("Invalid base32 character: " + c);

                buffer = (buffer << 5) | value;
                bitCount += 5;

                if (bitCount >= 8)
                {
                    bitCount -= 8;
                    bytes.Add((byte)(buffer >> bitCount));
                    buffer &= (1 << bitCount) - 1;
                }
            }

            return bytes.ToArray();
        }

        public static string ToHexString(this byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                builder.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return builder.ToString();
        }

        /// <summary>
        /// Compares every byte whatever the first difference, so the time taken tells nothing about
        /// where the arrays differ.
        /// </summary>
        public static bool EqualsConstantTime(this byte[] bytes, byte[] otherBytes)
        {
            if (bytes == null || otherBytes == null)
                return bytes == otherBytes;

            int difference = bytes.Length ^ otherBytes.Length;
            for (int i = 0; i < bytes.Length && i < otherBytes.Length; i++)
                difference |= bytes[i] ^ otherBytes[i];

            return difference == 0;
        }

        /// <summary>
        /// Adds the setting or replaces its value.
        /// </summary>
        public static void SetValue(this AppSettingsSection appSettings, string key, string value)
        {
            appSettings.Settings.Remove(key);
            appSettings.Settings.Add(key, value);
        }

        /// <summary>
        /// A path relative to the application's base folder made absolute.
        /// </summary>
        public static string GetAppDomainRelativePath(this string path)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }

        /// <summary>
        /// The files and folders in the folder that are not hidden, in name order; none when the
        /// folder does not exist.
        /// </summary>
        public static IEnumerable<FileSystemInfo> GetNonHiddenFileSystemObjectsIfDirectoryExists(this string directoryPath)
        {
            var directoryInfo = new DirectoryInfo(directoryPath);
            if (!directoryInfo.Exists)
                return new FileSystemInfo[0];

            return directoryInfo.GetFileSystemInfos().Where(fsi => (fsi.Attributes & FileAttributes.Hidden) == 0 && !fsi.Name.StartsWith(".")).OrderBy(fsi => fsi.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
