using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// A Windows executable (PE file) with a payload it reads from its own file at start: the
    /// payload lies past the image's last section (where the loader ignores it) and ends with a
    /// trailer: the payload kind (4 bytes), its length (4 bytes, little-endian) and the mark
    /// "BRPL". Setting a payload replaces the one the file had.
    /// </summary>
    public class ExeFile
    {
        public const int UrlPayloadKind = 1;
        public const int WindowsInstallerPayloadKind = 2;
        public const int SilentWindowsInstallerPayloadKind = 3;

        static readonly byte[] PayloadMark = Encoding.ASCII.GetBytes("BRPL");

        readonly byte[] imageBytes;
        byte[] payloadBytes = new byte[0];
        int payloadKind;

        public ExeFile(Stream stream)
        {
            var fileBytes = new MemoryStream();
            stream.WriteTo(fileBytes, 65536L);

            var bytes = fileBytes.ToArray();
            imageBytes = bytes.Take(GetImageLength(bytes)).ToArray();
        }

        /// <summary>
        /// The end of the last section's raw data, found through the DOS header's pointer to the
        /// PE header and the section table after the optional header.
        /// </summary>
        static int GetImageLength(byte[] bytes)
        {
            if (bytes.Length < 64 || bytes[0] != 'M' || bytes[1] != 'Z')
                throw new InvalidDataException("Not an executable: no MZ header");

            var peHeaderOffset = BitConverter.ToInt32(bytes, 0x3C);
            if (peHeaderOffset < 0 || peHeaderOffset + 24 > bytes.Length || BitConverter.ToUInt32(bytes, peHeaderOffset) != 0x00004550)
                throw new InvalidDataException("Not an executable: no PE header");

            int sectionCount = BitConverter.ToUInt16(bytes, peHeaderOffset + 6);
            int optionalHeaderSize = BitConverter.ToUInt16(bytes, peHeaderOffset + 20);
            var sectionTableOffset = peHeaderOffset + 24 + optionalHeaderSize;
            var imageLength = sectionTableOffset + sectionCount * 40;

            for (int i = 0; i < sectionCount; i++)
            {
                var sectionOffset = sectionTableOffset + i * 40;
                var rawDataSize = BitConverter.ToInt32(bytes, sectionOffset + 16);
                var rawDataPointer = BitConverter.ToInt32(bytes, sectionOffset + 20);
                imageLength = Math.Max(imageLength, rawDataPointer + rawDataSize);
            }

            if (imageLength > bytes.Length)
                throw new InvalidDataException("Not an executable: sections past the end of the file");

            return imageLength;
        }

        public void SetUrlPayload(string url)
        {
            SetPayload(UrlPayloadKind, Encoding.UTF8.GetBytes(url));
        }

        public void SetWindowsInstallerPayload(bool isSilent, byte[] windowsInstallerBytes)
        {
            SetPayload(isSilent ? SilentWindowsInstallerPayloadKind : WindowsInstallerPayloadKind, windowsInstallerBytes);
        }

        void SetPayload(int kind, byte[] bytes)
        {
            payloadKind = kind;
            payloadBytes = bytes;
        }

        public void Save(Stream stream)
        {
            stream.Write(imageBytes, 0, imageBytes.Length);
            if (payloadKind == 0)
                return;

            stream.Write(payloadBytes, 0, payloadBytes.Length);
            stream.Write(BitConverter.GetBytes(payloadKind), 0, 4);
            stream.Write(BitConverter.GetBytes(payloadBytes.Length), 0, 4);
            stream.Write(PayloadMark, 0, PayloadMark.Length);
        }
    }
}
