using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// A zip archive edited in memory: read from a template, files added (replacing one of the
    /// same name) or renamed, then written whole. Entries keep their time and their external
    /// attributes (the Unix mode, so a bundle's executable stays executable).
    /// </summary>
    public class ZipFile : IDisposable
    {
        class Entry
        {
            public string Name;
            public byte[] Data;
            public CompressionLevel CompressionLevel;
            public DateTimeOffset LastWriteTime;
            public int ExternalAttributes;
        }

        readonly List<Entry> entries = new List<Entry>();

        public ZipFile(Stream stream)
        {
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, true))
                foreach (var archiveEntry in archive.Entries)
                    using (var entryStream = archiveEntry.Open())
                    {
                        var data = new MemoryStream();
                        entryStream.WriteTo(data, 65536L);
                        entries.Add(new Entry { Name = archiveEntry.FullName, Data = data.ToArray(), CompressionLevel = CompressionLevel.Optimal, LastWriteTime = archiveEntry.LastWriteTime, ExternalAttributes = archiveEntry.ExternalAttributes });
                    }
        }

        public void AddFile(string name, byte[] data)
        {
            AddFile(name, data, CompressionLevel.Optimal);
        }

        /// <summary>
        /// Stored as is, for files that are compressed already (jars) or read in place.
        /// </summary>
        public void AddFileUncompressed(string name, byte[] data)
        {
            AddFile(name, data, CompressionLevel.NoCompression);
        }

        void AddFile(string name, byte[] data, CompressionLevel compressionLevel)
        {
            entries.RemoveAll(e => e.Name == name);
            entries.Add(new Entry { Name = name, Data = data, CompressionLevel = compressionLevel, LastWriteTime = DateTimeOffset.Now });
        }

        /// <summary>
        /// In every entry name, each occurrence of the old text becomes the new one.
        /// </summary>
        public void ReplaceFileNames(string oldValue, string newValue)
        {
            foreach (var entry in entries)
                entry.Name = entry.Name.Replace(oldValue, newValue);
        }

        public void Save(Stream stream)
        {
            // Built in memory first: the archive seeks back to write each entry's sizes.
            var archiveStream = new MemoryStream();
            using (var archive = new ZipArchive(archiveStream, ZipArchiveMode.Create, true))
                foreach (var entry in entries)
                {
                    var archiveEntry = archive.CreateEntry(entry.Name, entry.CompressionLevel);
                    archiveEntry.LastWriteTime = entry.LastWriteTime;
                    archiveEntry.ExternalAttributes = entry.ExternalAttributes;
                    using (var entryStream = archiveEntry.Open())
                        entryStream.Write(entry.Data, 0, entry.Data.Length);
                }

            archiveStream.Position = 0;
            archiveStream.WriteTo(stream, 65536L);
        }

        public void Dispose()
        {
            entries.Clear();
        }
    }
}
