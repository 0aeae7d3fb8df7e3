extern alias Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Client::Evdevo.BrisaRa;
using Xunit;

namespace Evdevo.BrisaRa.Tests
{
    public class ClientLibraryTests
    {
        // A BGR bitmap in unmanaged memory with rows padded past the pixels.
        sealed class Bitmap : IDisposable
        {
            public readonly BitmapDataImpl Data;

            public Bitmap(int width, int height)
            {
                Data = new BitmapDataImpl { PixelModel = new BgrPixelModel24(24), Width = width, Height = height, Stride = width * 3 + 5 };
                Data.Scan0 = Marshal.AllocHGlobal(Data.Stride * height);
                Marshal.Copy(new byte[Data.Stride * height], 0, Data.Scan0, Data.Stride * height);
            }

            public byte this[int x, int y, int c]
            {
                get { return Marshal.ReadByte(Data.Scan0, y * Data.Stride + x * 3 + c); }
                set { Marshal.WriteByte(Data.Scan0, y * Data.Stride + x * 3 + c, value); }
            }

            public void Dispose() { Marshal.FreeHGlobal(Data.Scan0); }
        }

        static Bitmap CreatePicture(int width, int height)
        {
            var random = new Random(7);
            var bitmap = new Bitmap(width, height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    for (int c = 0; c < 3; c++)
                        // Smooth areas, edges and noise, so every filter gets chosen somewhere.
                        bitmap[x, y, c] = (byte)(x < width / 3 ? x * 4 + c : x < 2 * width / 3 ? (y * 16) ^ (c * 85) : random.Next(256));
            return bitmap;
        }

        static void RoundTrip(ScreenCodec codec, Bitmap source, Bitmap target)
        {
            var stream = new MemoryStream();
            codec.Encode(source.Data, stream);
            stream.Position = 0;
            codec.Decode(target.Data, stream);
            Assert.Equal(stream.Length, stream.Position);
        }

        [Fact]
        public void TrueColorCodecDecodesTheSamePixels()
        {
            using (var source = CreatePicture(37, 9))
            using (var target = new Bitmap(37, 9))
            {
                RoundTrip(new TrueColorScreenCodec(64), source, target);
                for (int y = 0; y < 9; y++)
                    for (int x = 0; x < 37; x++)
                        for (int c = 0; c < 3; c++)
                            Assert.Equal(source[x, y, c], target[x, y, c]);
            }
        }

        [Fact]
        public void GrayscaleCodecDecodesToGrayLevels()
        {
            using (var source = CreatePicture(11, 3))
            using (var target = new Bitmap(11, 3))
            {
                RoundTrip(new GrayscaleScreenCodec(16), source, target);
                for (int y = 0; y < 3; y++)
                    for (int x = 0; x < 11; x++)
                    {
                        int gray = 0;
                        double[] weights = { 0.11, 0.59, 0.30 };
                        for (int c = 0; c < 3; c++)
                            gray += (byte)Math.Round(weights[c] * source[x, y, c]);
                        int level = (byte)gray >> 4;
                        for (int c = 0; c < 3; c++)
                            Assert.Equal(level * 17, target[x, y, c]);
                    }
            }
        }

        [Fact]
        public unsafe void MaskedPixelModelUnpacksFullChannelsToFullBytes()
        {
            var model = new MaskedPixelModel16(new ushort[] { 0x001F, 0x07E0, 0xF800 });
            ushort white = 0xFFFF;
            for (int c = 0; c < 3; c++)
                Assert.Equal(255, model.Unpack(&white, c));
        }

        [Fact]
        public void CodecsRejectRowsWiderThanTheirMaximum()
        {
            using (var bitmap = new Bitmap(20, 1))
            {
                Assert.Throws<IOException>(() => new TrueColorScreenCodec(16).Decode(bitmap.Data, new MemoryStream(new byte[100])));
                Assert.Throws<IOException>(() => new GrayscaleScreenCodec(16).Decode(bitmap.Data, new MemoryStream(new byte[100])));
            }
        }

        [Fact]
        public void TrueColorCodecRejectsAnUnknownFilter()
        {
            using (var bitmap = new Bitmap(2, 1))
                Assert.Throws<IOException>(() => new TrueColorScreenCodec(16).Decode(bitmap.Data, new MemoryStream(new byte[] { 9, 1, 2, 3, 4, 5, 6 })));
        }

        // Carries messages one at a time, in order, through the wire format, as a connection would.
        sealed class Wire : IMessageProcessor<object>, IDisposable
        {
            readonly MessageThreadQueue<object> queue;
            public readonly List<object> Delivered = new List<object>();
            public Action<object> Deliver;

            public Wire()
            {
                queue = new MessageThreadQueue<object>(CorePriority.Normal, false, false, false, this);
                queue.EnsureRunState(true);
            }

            public void Send(object sender, MessageEventArgs e)
            {
                var stream = new MemoryStream();
                MessageSerializer.Instance.Serialize(new BinaryWriter(stream), e.Message);
                stream.Position = 0;
                queue.EnqueueItem(MessageSerializer.Instance.Deserialize(new BinaryReader(stream)));
            }

            public bool ProcessMessage(object message)
            {
                lock (Delivered)
                    Delivered.Add(message);
                Deliver(message);
                return true;
            }

            public void Dispose() { queue.EnsureRunState(false); }
        }

        static byte[] ReadAll(Stream stream)
        {
            var result = new MemoryStream();
            var buffer = new byte[7000];
            for (long left = stream.Length; left > 0;)
            {
                int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                result.Write(buffer, 0, read);
                left -= read;
            }
            return result.ToArray();
        }

        static byte[] CreateContent(int length)
        {
            var content = new byte[length];
            new Random(3).NextBytes(content);
            return content;
        }

        [Fact]
        public void VirtualFileArrivesWhole()
        {
            var content = CreateContent(345678);
            var sender = new VirtualFileSender();
            var receiver = new VirtualFileReceiver();
            using (var toReceiver = new Wire())
            using (var toSender = new Wire())
            {
                sender.MessageReady += toReceiver.Send;
                receiver.MessageReady += toSender.Send;
                toReceiver.Deliver = m => receiver.ProcessMessage((VirtualFileDataMessage)m);
                toSender.Deliver = m => sender.ProcessMessage((VirtualFileControlMessage)m);

                var file = sender.RegisterVirtualFiles(new[] { new FileData("a.bin", content.Length, false, () => new MemoryStream(content)) })[0];
                Assert.Equal("a.bin", file.FilePath);

                var received = new MemoryStream();
                using (var stream = receiver.OpenReadStream(file.ID))
                {
                    var buffer = new byte[7000];
                    while (received.Length < file.Size)
                        received.Write(buffer, 0, stream.Read(buffer, 0, (int)Math.Min(buffer.Length, file.Size - received.Length)));
                }
                receiver.ReleaseFile(file.ID);

                Assert.Equal(content, received.ToArray());
                // The receiver asked ahead of its reads but never for more than the file holds.
                Thread.Sleep(200);
                lock (toSender.Delivered)
                    Assert.Contains(toSender.Delivered, m => m is ReleaseVirtualFileMessage);
            }
        }

        [Fact]
        public void VirtualFileDataKeepsComingWhileOtherFilesOpenAndClose()
        {
            var receiver = new VirtualFileReceiver();
            var stream = receiver.OpenReadStream(0);
            Exception failure = null;
            // A reader thread opens and closes other files while this thread, as the message thread,
            // delivers the data of file 0.
            var reader = new Thread(() =>
            {
                try
                {
                    for (var id = 0; id < 1000000; id++)
                        receiver.OpenReadStream(id % 50 + 1).Dispose();
                }
                catch (Exception ex) { failure = ex; }
            });
            reader.Start();
            var delivered = 0;
            for (; reader.IsAlive; delivered++)
                receiver.ProcessMessage(new VirtualFileDataMessage { ID = 0, Data = new ArraySegment<byte>(new byte[1]) });
            Assert.Null(failure);
            Assert.Equal(delivered, stream.Position);
        }

        sealed class DirectoryProvider : IDirectoryProvider
        {
            public string Path;
            public void SetDirectoryPath(string settingsKey, string path) { Path = path; }
            public string GetDirectoryPath(string settingsKey) { return Path; }
            public event EventHandler<EventArgs> DirectoryPathsChanged { add { } remove { } }
        }

        [Fact]
        public void VirtualFileDataThatComesBeforeTheStreamIsReturnedIsKept()
        {
            // Here the sender answers on the asking thread, so the first block comes while
            // OpenReadStream runs.
            var content = CreateContent(150000);
            var sender = new VirtualFileSender();
            var receiver = new VirtualFileReceiver();
            sender.MessageReady += (s, e) => receiver.ProcessMessage((VirtualFileDataMessage)e.Message);
            receiver.MessageReady += (s, e) => sender.ProcessMessage((VirtualFileControlMessage)e.Message);
            var file = sender.RegisterVirtualFiles(new[] { new FileData("a.bin", content.Length, false, () => new MemoryStream(content)) })[0];

            using (var stream = receiver.OpenReadStream(file.ID))
            {
                var buffer = new byte[content.Length];
                for (var read = 0; read < buffer.Length;)
                    read += stream.Read(buffer, read, buffer.Length - read);
                Assert.Equal(content, buffer);
            }
        }

        [Fact]
        public void ToolboxListsAndTransfersItsFiles()
        {
            string directory = Path.Combine(Path.GetTempPath(), "toolbox-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(directory, "Network"));
            var content = CreateContent(123456);
            File.WriteAllBytes(Path.Combine(directory, "Network", "ping.exe"), content);
            File.WriteAllText(Path.Combine(directory, "notes.txt"), "hello");
            try
            {
                var fileSender = new VirtualStreamSender();
                var manager = new PersonalToolboxManager(fileSender, new DirectoryProvider { Path = directory });
                var loaded = new ManualResetEvent(false);
                manager.ToolboxChanged += delegate { loaded.Set(); };
                long loadingVersion, loadedVersion;
                manager.GetToolbox(out loadingVersion, out loadedVersion);
                Assert.True(loaded.WaitOne(5000));

                var top = new List<RenderedToolboxItem>(manager.GetRenderedChildItems(""));
                Assert.Equal(new[] { "Network", "notes" }, top.ConvertAll(i => i.DisplayName));
                Assert.Equal("Network/ping.exe", new List<RenderedToolboxItem>(manager.GetRenderedChildItems("Network"))[0].Path);

                var messages = new List<object>();
                manager.MessageReady += (s, e) => messages.Add(e.Message);
                manager.PerformToolboxOperation(ToolboxOperation.Put, "Network", null);

                var transfer = Assert.IsType<TransferFilesMessage>(Assert.Single(messages));
                Assert.Equal(FileAction.CreateOrOverwrite, transfer.Action);
                Assert.Equal(new[] { "Network", "Network/ping.exe" }, Array.ConvertAll(transfer.Files, f => f.FilePath));

                var receiver = new VirtualFileReceiver();
                using (var toReceiver = new Wire())
                using (var toSender = new Wire())
                {
                    fileSender.MessageReady += toReceiver.Send;
                    receiver.MessageReady += toSender.Send;
                    toReceiver.Deliver = m => receiver.ProcessMessage((VirtualFileDataMessage)m);
                    toSender.Deliver = m => fileSender.ProcessMessage((VirtualFileControlMessage)m);

                    var file = transfer.Files[1];
                    using (var stream = receiver.OpenReadStream(file.ID))
                    {
                        var received = new MemoryStream();
                        var buffer = new byte[5000];
                        while (received.Length < file.Size)
                            received.Write(buffer, 0, stream.Read(buffer, 0, (int)Math.Min(buffer.Length, file.Size - received.Length)));
                        Assert.Equal(content, received.ToArray());
                    }
                }
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }
    }
}
