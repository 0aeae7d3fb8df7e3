extern alias Client;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Client::Evdevo.BrisaRa;
using ICSharpCode.SharpZipLib.Zip.Compression;
using Xunit;

namespace Evdevo.BrisaRa.Tests
{
    /// <summary>
    /// The host viewer as its program starts it (HostClient on the launch parameters), joined
    /// through a loopback listener that answers the relay's handshake and then plays the guest
    /// with the project's messages and codecs, encrypted with the session key.
    /// </summary>
    public class ViewerTests : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, TestPaths.GetFreeLoopbackPort());
        readonly byte[] key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        readonly byte[] iv = Enumerable.Range(100, 16).Select(i => (byte)i).ToArray();
        readonly Guid connectionID = Guid.NewGuid();
        HostClient client;
        Socket socket;
        NetworkStream stream;
        ICryptoTransform encryptor, decryptor;

        public void Dispose()
        {
            if (client != null)
                client.ExitThread();
            if (socket != null)
                socket.Close();
            listener.Stop();
        }

        /// <summary>
        /// With untilListening the relay's port starts listening only after it has run.
        /// </summary>
        void Join(System.Action untilListening = null)
        {
            // The pointer stays off the window, so only the test's input reaches the panel.
            Cursor.Position = Point.Empty;
            if (untilListening == null)
                listener.Start();
            client = new HostClient(new ClientLaunchParameters
            {
                Host = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port,
                SessionID = Guid.NewGuid(),
                ProcessType = ProcessType.Host,
                EncryptionKey = key
            });
            if (untilListening != null)
            {
                untilListening();
                listener.Start();
            }

            socket = listener.AcceptSocket();
            stream = new NetworkStream(socket) { ReadTimeout = 10000 };

            var connect = (ConnectSessionMessage2)MessageSerializer.Instance.Deserialize(new BinaryReader(stream));
            Assert.Equal(ProcessType.Host, connect.ProcessType);
            Assert.Equal(128, connect.MaxEncryptionKeyBitLength);

            var writer = new BinaryWriter(stream);
            MessageSerializer.Instance.Serialize(writer, new ConnectionWaitingMessage());
            MessageSerializer.Instance.Serialize(writer, new ConnectionReadyMessage2 { EncryptionKeyBitLength = 128, InitializationVector = new ArraySegment<byte>(iv) });
            encryptor = Toolkit.Instance.CreateEncryptor(key, iv);
            decryptor = Toolkit.Instance.CreateDecryptor(key, iv);

            PumpUntil(() => client.EndPointManager.Status == EndPointStatus.Connected);
        }

        void Send(params object[] messages)
        {
            EndPointManager.WriteFrame(stream, encryptor, messages);
        }

        void SetControlling(bool controlling)
        {
            Send(new SessionConnectionsChangedMessage
            {
                CurrentConnectionID = connectionID,
                Connections = new[]
                {
                    new SessionConnectionInfo { ConnectionID = connectionID, ProcessType = ProcessType.Host, Attributes = controlling ? SessionConnectionAttributes.IsControlling : SessionConnectionAttributes.None },
                    new SessionConnectionInfo { ConnectionID = Guid.NewGuid(), ProcessType = ProcessType.Guest },
                }
            });
            PumpUntil(() => ((client.SessionAttributes & SessionConnectionAttributes.IsControlling) != 0) == controlling);
        }

        static void PumpUntil(System.Func<bool> condition)
        {
            var timeout = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.Now < timeout, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// The next count messages, however the sender batched them into frames.
        /// </summary>
        List<object> Receive(int count = 1)
        {
            var messages = new List<object>();
            while (messages.Count < count)
                messages.AddRange(EndPointManager.ReadFrame(stream, decryptor));
            return messages;
        }

        static void Raise(Control control, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { e });
        }

        [Fact]
        public void ViewerSleepsAfterAFailedTryAndJoinsTheRelayWhenItListens()
        {
            Join(() =>
            {
                PumpUntil(() => client.EndPointManager.Status == EndPointStatus.SleepingForRetry);
                Assert.Equal("Sleeping (waiting until " + client.EndPointManager.RetryTime.ToString("h:mm:ss tt") + ")", client.GetEndPointStatusString());
            });
        }

        [Fact]
        public void PanelInputArrivesAsMessagesOnlyWhileControlling()
        {
            Join();
            SetControlling(true);
            Send(new DesktopInfoMessage { DesktopSize = new CoreSize(200, 100), MonitorBounds = new[] { new CoreRect(0, 0, 200, 100) } });
            var panel = client.HostMainForm.ScreenPanel;
            PumpUntil(() => panel.ScreenCropBounds.Width == 200);

            // At scale 1 a panel point is the same remote point.
            panel.Dock = DockStyle.None;
            panel.ScreenScale = 1;
            panel.Size = new Size(200, 100);
            Raise(panel, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 10, 20, 0));
            var move = Assert.IsType<MouseMessage>(Receive().Single());
            Assert.Equal(new CorePoint(10, 20), move.Position);

            Raise(panel, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 30, 40, 0));
            var down = Assert.IsType<MouseButtonMessage>(Receive().Single());
            Assert.Equal(new CorePoint(30, 40), down.Position);
            Assert.Equal((int)MouseButtons.Left, down.Button);
            Assert.False(down.UpOrDown);

            // At scale 2 the remote point is half the panel point.
            panel.ScreenScale = 2;
            panel.Size = new Size(400, 200);
            Raise(panel, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 100, 60, -120));
            var wheel = Assert.IsType<MouseWheelMessage>(Receive().Single());
            Assert.Equal(new CorePoint(50, 30), wheel.Position);
            Assert.Equal(-120, wheel.Delta);

            Raise(panel, "OnKeyDown", new KeyEventArgs(Keys.A));
            Raise(panel, "OnKeyUp", new KeyEventArgs(Keys.A));
            var keys = Receive(2).Cast<KeyboardMessage>().ToArray();
            Assert.Equal(new[] { (int)Keys.A, (int)Keys.A }, keys.Select(k => k.KeyCode));
            Assert.Equal(new[] { false, true }, keys.Select(k => k.UpOrDown));

            // Without control nothing is sent; the next frame holds only what follows.
            SetControlling(false);
            Raise(panel, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 70, 70, 0));
            Raise(panel, "OnKeyDown", new KeyEventArgs(Keys.B));
            client.EndPointManager.EnqueueOutgoingMessage(new SoundLevelMessage { OnOrOff = true });
            Assert.IsType<SoundLevelMessage>(Receive().Single());
        }

        [Fact]
        public void FramesOfBothCodecsShowInScreenPanel()
        {
            Join();
            SetControlling(true);
            Send(new DesktopInfoMessage { DesktopSize = new CoreSize(128, 64), MonitorBounds = new[] { new CoreRect(0, 0, 128, 64) } });
            var panel = client.HostMainForm.ScreenPanel;
            PumpUntil(() => panel.ScreenSize.Width == 128);

            // Left half: true color, a red and a blue column; right half: gray levels.
            var colors = new[] { Color.FromArgb(200, 10, 10), Color.FromArgb(10, 20, 250) };
            Send(EncodeFrame(new TrueColorScreenCodec(128), 1, new CoreRect(0, 0, 64, 64), (x, y) => colors[x / 8 % 2]));
            Send(EncodeFrame(new GrayscaleScreenCodec(128), 0, new CoreRect(64, 0, 64, 64), (x, y) => Color.FromArgb(255, 255, 255)));

            PumpUntil(() => panel.CopyScreen().GetPixel(127, 63).R > 200);
            var screen = panel.CopyScreen();
            Assert.Equal(colors[0].ToArgb(), screen.GetPixel(0, 2).ToArgb());
            Assert.Equal(colors[1].ToArgb(), screen.GetPixel(12, 40).ToArgb());
            Assert.Equal(Color.FromArgb(255, 255, 255).ToArgb(), screen.GetPixel(70, 0).ToArgb());
        }

        ToolStripMenuItem MenuItem(params string[] path)
        {
            var items = client.HostMainForm.MainMenuStrip.Items;
            ToolStripMenuItem item = null;
            foreach (var text in path)
            {
                item = items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
                items = item.DropDownItems;
            }
            return item;
        }

        /// <summary>
        /// What opening the drop-down does: its handlers build the items.
        /// </summary>
        static void Open(ToolStripDropDownItem item)
        {
            typeof(ToolStripDropDownItem).GetMethod("OnDropDownShow", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(item, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void FileViewAndToolsCommandsSendTheirMessagesOrChangeTheView()
        {
            Join();
            Send(new SessionConnectionsChangedMessage
            {
                CurrentConnectionID = connectionID,
                Connections = new[] { new SessionConnectionInfo { ConnectionID = connectionID, ProcessType = ProcessType.Host, Attributes = SessionConnectionAttributes.IsControlling | SessionConnectionAttributes.SupportsUserProcessManagement | SessionConnectionAttributes.SupportsFileTransfer } }
            });
            Send(new DesktopInfoMessage { DesktopSize = new CoreSize(64, 48), MonitorBounds = new[] { new CoreRect(0, 0, 32, 48), new CoreRect(32, 0, 32, 48) } });
            PumpUntil(() => MenuItem("File", "Send Ctrl+Alt+Del").Enabled && client.HostMainForm.ScreenPanel.ScreenSize.Width == 64);

            MenuItem("File", "Send Ctrl+Alt+Del").PerformClick();
            Assert.IsType<SystemKeyCodeMessage>(Receive().Single());
            MenuItem("File", "Reboot And Reconnect", "Safe Mode").PerformClick();
            Assert.True(Assert.IsType<RebootReconnectMessage>(Receive().Single()).SafeMode);
            MenuItem("File", "Reboot And Reconnect", "Normal Mode").PerformClick();
            Assert.False(Assert.IsType<RebootReconnectMessage>(Receive().Single()).SafeMode);
            MenuItem("File", "Blank Guest Monitor").PerformClick();
            Assert.True(Assert.IsType<BlankMonitorMessage>(Receive().Single()).BlankOrUnblank);
            MenuItem("File", "Disable Guest Control").PerformClick();
            Assert.True(Assert.IsType<DisableInputMessage>(Receive().Single()).DisableOrEnable);
            MenuItem("View", "Quality").DropDownItems[2].PerformClick();
            Assert.Equal(2, Assert.IsType<QualitySchemeMessage>(Receive().Single()).SchemeIndex);
            MenuItem("Tools", "Receive Sound").PerformClick();
            Assert.True(Assert.IsType<SoundLevelMessage>(Receive().Single()).OnOrOff);
            MenuItem("Tools", "Receive Files...").PerformClick();
            Assert.IsType<ReceiveFilesMessage>(Receive().Single());

            // View: the second monitor alone, zoom 200 %, top-most. (Full screen is the maximized window
            // state, which needs a window manager: bare Xvfb has none.)
            var monitorItem = MenuItem("View", "Monitor");
            Open(monitorItem);
            var panelHost = (ToolStripControlHost)monitorItem.DropDownItems[0];
            panelHost.Control.Controls.OfType<Button>().Single(b => b.Text == "Monitor 2").PerformClick();
            PumpUntil(() => client.HostMainForm.ScreenPanel.ScreenCropBounds == new Rectangle(32, 0, 32, 48));

            var zoomItem = MenuItem("View", "Zoom");
            Open(zoomItem);
            zoomItem.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == string.Format("{0:0.##%}", 2f)).PerformClick();
            Assert.Equal(2f, client.HostMainForm.ScreenPanel.ScreenScale);

            MenuItem("View", "Always On Top").PerformClick();
            PumpUntil(() => client.HostMainForm.TopMost);
        }

        [Fact]
        public void WindowShownAfterItsDelayStaysHiddenOnceHidden()
        {
            Join();
            PumpUntil(() => client.HostMainForm.Visible);
            // Every delayed show asked for while the window was hidden has come by now.
            var until = DateTime.Now.AddSeconds(1.5);
            PumpUntil(() => DateTime.Now > until);

            client.HostMainForm.Hide();
            until = DateTime.Now.AddSeconds(1.5);
            PumpUntil(() => DateTime.Now > until);
            Assert.False(client.HostMainForm.Visible);
        }

        [Fact]
        public void FilesDroppedOnTheToolboxMakeItsFolderAndReplaceTheToolOfTheirName()
        {
            var title = ClientLaunchParameters.ApplicationTitle;
            ClientLaunchParameters.ApplicationTitle = "BrisaRa-" + Guid.NewGuid().ToString("N");
            var tool = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cmd");
            string toolbox = null;
            try
            {
                Join();
                toolbox = client.GetApplicationDocumentsDirectoryPath();
                var dragDrop = typeof(ToolStripItem).GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic);
                System.Action drop = () => dragDrop.Invoke(MenuItem("Tools", "Toolbox"), new object[] { new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { tool }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });

                // The toolbox folder does not exist yet.
                File.WriteAllText(tool, "echo one two three");
                drop();
                Assert.Equal("echo one two three", File.ReadAllText(Path.Combine(toolbox, Path.GetFileName(tool))));

                File.WriteAllText(tool, "echo one");
                drop();
                Assert.Equal("echo one", File.ReadAllText(Path.Combine(toolbox, Path.GetFileName(tool))));
            }
            finally
            {
                ClientLaunchParameters.ApplicationTitle = title;
                File.Delete(tool);
                if (toolbox != null && Directory.Exists(toolbox))
                    Directory.Delete(toolbox, true);
            }
        }

        /// <summary>
        /// A start message and the codec's rows deflated (raw, sync-flushed) as one data message.
        /// </summary>
        static object[] EncodeFrame(ScreenCodec codec, int qualityLevel, CoreRect bounds, System.Func<int, int, Color> pixel)
        {
            var bitmap = new RawBitmap(new BgrPixelModel24(24), bounds.Width, bounds.Height);
            var pixels = new byte[bitmap.Stride * bitmap.Height];
            for (int y = 0; y < bounds.Height; y++)
                for (int x = 0; x < bounds.Width; x++)
                {
                    var color = pixel(x, y);
                    pixels[y * bitmap.Stride + x * 3] = color.B;
                    pixels[y * bitmap.Stride + x * 3 + 1] = color.G;
                    pixels[y * bitmap.Stride + x * 3 + 2] = color.R;
                }
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmap.Scan0, pixels.Length);

            var rows = new MemoryStream();
            codec.Encode(bitmap.AcquireBits(new CoreRect(0, 0, bounds.Width, bounds.Height)), rows);

            var deflater = new Deflater(Deflater.DEFAULT_COMPRESSION, true);
            deflater.SetInput(rows.ToArray());
            deflater.Flush();
            var deflated = new MemoryStream();
            var buffer = new byte[4096];
            int count;
            while ((count = deflater.Deflate(buffer)) > 0)
                deflated.Write(buffer, 0, count);

            return new object[]
            {
                new ScreenStartMessage { Bounds = bounds, QualityLevel = qualityLevel },
                new ScreenDataMessage { Data = new ArraySegment<byte>(deflated.ToArray()) },
            };
        }
    }
}
