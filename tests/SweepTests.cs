extern alias Server;

using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using S = Server::Evdevo.BrisaRa;
using Xunit;

namespace Evdevo.BrisaRa.Tests
{
    public class SweepTests
    {
        /// <summary>
        /// Accepts through the executors' accept loop; after Shutdown the port takes no connection.
        /// </summary>
        class AcceptingServer : S.SocketServer
        {
            public readonly BlockingCollection<Socket> Accepted = new BlockingCollection<Socket>();

            public AcceptingServer() : base(1024) { }

            public void Start(IPEndPoint endPoint) { Startup(new[] { endPoint }); }

            protected override void ProcessAcceptedSocket(Socket acceptedSocket) { Accepted.Add(acceptedSocket); }
        }

        [Fact]
        public void SocketServerAcceptsUntilShutdown()
        {
            var endPoint = new IPEndPoint(IPAddress.Loopback, TestPaths.GetFreeLoopbackPort());

            var server = new AcceptingServer();
            server.Start(endPoint);
            using (var client = new TcpClient())
            {
                client.Connect(endPoint);
                Socket accepted;
                Assert.True(server.Accepted.TryTake(out accepted, 5000));
                Assert.Equal(client.Client.LocalEndPoint, accepted.RemoteEndPoint);
                accepted.Close();
            }

            server.Shutdown();
            Assert.Throws<SocketException>(() => new TcpClient().Connect(endPoint));
        }

        [Fact]
        public void ReadersShareTheLockAndAWriterWaitsForTheLast()
        {
            var rwLock = new S.ReaderWriterLock();
            var firstReader = rwLock.AcquireReaderLock();
            var secondReader = rwLock.AcquireReaderLock();
            var writerHasLock = new ManualResetEventSlim();
            var writer = new Thread(() => { using (rwLock.AcquireWriterLock()) writerHasLock.Set(); });
            writer.Start();

            Assert.False(writerHasLock.Wait(200));
            firstReader.Dispose();
            Assert.False(writerHasLock.Wait(200));
            secondReader.Dispose();
            Assert.True(writerHasLock.Wait(5000));
            writer.Join();
        }

        [Fact]
        public void TraceListenerRollsToTheNextFileAndWrapsOverTheOldest()
        {
            var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            try
            {
                using (var listener = new S.RollingFileTraceListener(Path.Combine(directory, "log{0}.txt") + ";10;2"))
                    foreach (var line in new[] { "aaaaaaaaaaaa", "bbbbbbbbbbbb", "cccc" })
                    {
                        listener.WriteLine(line);
                        listener.Flush();
                    }

                Assert.Equal("cccc" + Environment.NewLine, File.ReadAllText(Path.Combine(directory, "log0.txt")));
                Assert.Equal("bbbbbbbbbbbb" + Environment.NewLine, File.ReadAllText(Path.Combine(directory, "log1.txt")));
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }
    }
}
