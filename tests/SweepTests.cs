extern alias Server;

using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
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

        /// <summary>
        /// Over SQLite: stored names that differ in case from the declared ones, and the system table
        /// that AUTOINCREMENT adds, need no schema operation; a scalar of no row is the default; a
        /// temporary table is made in SQLite's syntax.
        /// </summary>
        [Fact]
        public void DatabaseHelpersKeepStoredTablesAndSpeakSqlite()
        {
            using (var connection = DbProviderFactories.GetFactory("Mono.Data.Sqlite").CreateConnection())
            {
                connection.ConnectionString = "Data Source=:memory:";
                connection.Open();
                S.DbExtensions.ExecuteNonQuery(connection, "CREATE TABLE session (SessionID INTEGER PRIMARY KEY AUTOINCREMENT); CREATE TABLE Event (eventid INTEGER)");
                var tables = new[] { "Session", "Event" }.Select(n => new S.TableDefinition(n, new[] { new S.ColumnDefinition(n + "ID", typeof(long)) }, new string[0], new S.ForeignKeyDefinition[0]));

                Assert.Equal(new string[0], new S.DbSchemaManager(connection).GetSchemaOperations(tables).Select(o => ((S.DbTextOperation)o).GenerateSql()));
                Assert.Equal(0L, S.DbExtensions.ExecuteScalar<long>(connection, "SELECT SessionID FROM Session"));
                var tempTableName = S.DbExtensions.ExecuteCreateSingleColumnTempTableFromSelect(connection, "Event", "EventID", "");
                Assert.Equal(0L, S.DbExtensions.ExecuteScalar<long>(connection, "SELECT COUNT(*) FROM " + tempTableName));
            }
        }

        [Fact]
        public void HttpTriggerWithoutMethodSendsAGet()
        {
            var uri = "http://127.0.0.1:" + TestPaths.GetFreeLoopbackPort() + "/hook/";
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(uri);
                listener.Start();
                var context = listener.GetContextAsync();
                var run = Task.Run(() => new S.HttpTriggerAction { Uri = uri, Body = "unused" }.Run(s => s));

                Assert.True(Task.WaitAny(new Task[] { context, run }, 10000) == 0, run.IsFaulted ? run.Exception.InnerException.Message : "no request");
                Assert.Equal("GET", context.Result.Request.HttpMethod);
                context.Result.Response.Close();
                Assert.True(run.Wait(10000));
            }
        }
    }
}
