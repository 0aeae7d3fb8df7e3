using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// A Mac icon file (.icns) of PNG images: the magic "icns" and the file length, then per
    /// image its type code for the size, its length with this 8-byte header, and the PNG data.
    /// Lengths are big-endian.
    /// </summary>
    public class IcnsFile
    {
        static readonly Dictionary<int, string> pngIconTypes = new Dictionary<int, string>
        {
            { 16, "icp4" },
            { 32, "icp5" },
            { 64, "icp6" },
            { 128, "ic07" },
            { 256, "ic08" },
            { 512, "ic09" },
            { 1024, "ic10" },
        };

        readonly List<KeyValuePair<string, byte[]>> icons = new List<KeyValuePair<string, byte[]>>();

        public void AddPngIcon(int size, byte[] pngData)
        {
            string iconType;
            if (!pngIconTypes.TryGetValue(size, out iconType))
                throw new ArgumentOutOfRangeException("size", size, "No PNG icon type for this size");

            icons.Add(Extensions.CreateKeyValuePair(iconType, pngData.AssertArgumentNonNull()));
        }

        public byte[] Save()
        {
            var stream = new MemoryStream();
            var length = 8;
            foreach (var icon in icons)
                length += 8 + icon.Value.Length;

            WriteHeader(stream, "icns", length);
            foreach (var icon in icons)
            {
                WriteHeader(stream, icon.Key, 8 + icon.Value.Length);
                stream.Write(icon.Value, 0, icon.Value.Length);
            }

            return stream.ToArray();
        }

        static void WriteHeader(Stream stream, string type, int length)
        {
            stream.Write(Encoding.ASCII.GetBytes(type), 0, 4);
            stream.Write(new[] { (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length }, 0, 4);
        }
    }
}
