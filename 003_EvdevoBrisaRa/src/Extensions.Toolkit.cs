using System;
using System.IO;

namespace Evdevo.BrisaRa
{
    public static partial class Extensions
    {
        public static bool ContainsAnyIgnoreCase(this string text, params string[] values)
        {
            foreach (var value in values)
            {
                if (text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the rest of the stream to the target, reading at most maxBufferSize bytes at a
        /// time.
        /// </summary>
        public static void WriteTo(this Stream stream, Stream targetStream, long maxBufferSize)
        {
            var buffer = new byte[Math.Max(1, Math.Min(maxBufferSize, 1 << 20))];
            int count;

            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                targetStream.Write(buffer, 0, count);
        }

        /// <summary>
        /// Reads the resource named relative to the type's namespace; default(T) when the type's
        /// assembly holds no such resource.
        /// </summary>
        public static T ExtractEmbeddedResource<T>(this Type type, string resourceName, Func<Stream, T> extractFunc)
        {
            using (var stream = type.Assembly.GetManifestResourceStream(type, resourceName))
                return stream != null ? extractFunc(stream) : default(T);
        }
    }
}
