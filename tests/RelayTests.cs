extern alias Server;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Server::Evdevo.BrisaRa;
using Xunit;

namespace Evdevo.BrisaRa.Tests
{
    /// <summary>
    /// RelayManager as Program runs it: in a domain of its own reading the repository's web.config
    /// (relay and session manager on free ports, data in the test's folder), driven over loopback
    /// with the handshake messages. The session manager it asks is the real one in a domain of its
    /// own, or GrantingSessionManager below, which grants every connection: the real one wants a
    /// licence for a host's connection (see SessionManagerTests).
    /// </summary>
    public class RelayTests : IDisposable
    {
        readonly string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        readonly GrantingSessionManager sessionManager = new GrantingSessionManager();
        readonly List<AppDomain> domains = new List<AppDomain>();
        readonly RSACryptoServiceProvider publicKey = new RSACryptoServiceProvider();
        readonly int relayPort = TestPaths.GetFreeLoopbackPort();
        readonly int sessionManagerPort = TestPaths.GetFreeLoopbackPort();
        readonly List<RelayClient> clients = new List<RelayClient>();
        ServiceHost sessionManagerHost;
        AppDomainRoot realSessionManager, relay;

        public RelayTests()
        {
            var configuration = File.ReadAllText(Path.Combine(TestPaths.RepositoryRoot, "web.config"))
                .Replace("127.0.0.1:8041", "127.0.0.1:" + relayPort)
                .Replace("127.0.0.1:8042", "127.0.0.1:" + sessionManagerPort)
                .Replace("App_Data/", directory + "/");
            File.WriteAllText(Path.Combine(directory, "web.config"), configuration);
            publicKey.ImportCspBlob(Convert.FromBase64String(Regex.Match(configuration, "key=\"AsymmetricKey\" value=\"([^\"]+)\"").Groups[1].Value));
        }

        AppDomain CreateDomain(string name)
        {
            var setup = new AppDomainSetup
            {
                ApplicationBase = Path.GetDirectoryName(new Uri(typeof(RelayTests).Assembly.CodeBase).LocalPath),
                ConfigurationFile = Path.Combine(directory, "web.config"),
            };
            var domain = AppDomain.CreateDomain(name, null, setup);
            domains.Add(domain);
            return domain;
        }

        void Start()
        {
            sessionManagerHost = new ServiceHost(sessionManager);
            sessionManagerHost.AddServiceEndpoint(typeof(ISessionManager), new BasicHttpBinding(), "http://127.0.0.1:" + sessionManagerPort + "/SessionManager");
            sessionManagerHost.Open();

            StartRelay();
        }

        void StartRelay()
        {
            relay = (AppDomainRoot)CreateDomain("Relay").CreateInstanceAndUnwrap(typeof(RelayManager).Assembly.FullName, typeof(RelayManager).FullName);
        }

        RelayClient Connect()
        {
            var client = new RelayClient(relayPort);
            clients.Add(client);
            return client;
        }

        public void Dispose()
        {
            // Bounded, so that a relay thread left waiting on the session manager cannot hold the
            // test run.
            System.Threading.Tasks.Task.Run(() =>
            {
                clients.ForEach(c => c.Dispose());
                relay?.Dispose();
                realSessionManager?.Dispose();
                domains.ForEach(AppDomain.Unload);
                sessionManagerHost?.Close();
                Directory.Delete(directory, true);
            }).ContinueWith(t => t.Exception).Wait(20000);
        }

        [Fact]
        public void HostWaitsGuestJoinsBytesPassBothWaysAndEndingClosesBoth()
        {
            Start();
            var sessionID = Guid.NewGuid();
            var key = new byte[16];
            new Random().NextBytes(key);

            var host = Connect();
            host.Send(new CreateSessionMessage2 { SessionID = sessionID, ProcessType = ProcessType.Host, Tag = "PC-01", Host = "alice", EncryptedEncryptionKey = publicKey.Encrypt(key, false) });
            host.Receive<ConnectionWaitingMessage>();
            Assert.Equal(key, sessionManager.Sessions[sessionID].EncryptionKey);

            // A second host of the same session is turned away.
            var secondHost = Connect();
            secondHost.Send(new ConnectSessionMessage2 { SessionID = sessionID, ProcessType = ProcessType.Host, MaxEncryptionKeyBitLength = 256 });
            secondHost.Receive<SessionAlreadyConnectedMessage>();

            // The guest's message arrives in two parts.
            var guest = Connect();
            guest.Send(new ConnectSessionMessage2 { SessionID = sessionID, ProcessType = ProcessType.Guest, MaxEncryptionKeyBitLength = 256 }, 5);

            var guestReady = guest.Receive<ConnectionReadyMessage2>();
            var hostReady = host.Receive<ConnectionReadyMessage2>();
            Assert.Equal(128, guestReady.EncryptionKeyBitLength);
            Assert.Equal(128, hostReady.EncryptionKeyBitLength);
            Assert.Equal(16, hostReady.InitializationVector.Count);
            Assert.Equal(hostReady.InitializationVector.Array, guestReady.InitializationVector.Array);
            Assert.All(new[] { ProcessType.Host, ProcessType.Guest }, p => Assert.Single(sessionManager.Sessions[sessionID].Events, e => e.ProcessType == p && e.EventType == SessionEventType.Connected));

            host.SendBytes("hello");
            Assert.Equal("hello", guest.ReceiveBytes(5));
            guest.SendBytes("world!");
            Assert.Equal("world!", host.ReceiveBytes(6));

            var ender = Connect();
            ender.Send(new EndSessionMessage { SessionID = sessionID, ProcessType = ProcessType.Guest });
            host.Receive<SessionEndedMessage>();
            Assert.True(ender.IsClosed());

            host.Dispose();
            Assert.True(guest.IsClosed());
            Assert.Contains(sessionManager.Sessions[sessionID].Events, e => e.ProcessType == ProcessType.Guest && e.EventType == SessionEventType.Disconnected);
        }

        [Fact]
        public void WithTheRealSessionManagerEachSessionOneAfterAnotherIsAnswered()
        {
            // Its domain stays loaded: Mono can crash unloading a domain whose host was open.
            var domain = CreateDomain("SessionManager");
            domains.Remove(domain);
            realSessionManager = (AppDomainRoot)domain.CreateInstanceAndUnwrap(typeof(SessionManagerServiceHost).Assembly.FullName, typeof(SessionManagerServiceHost).FullName);
            StartRelay();

            for (var i = 0; i < 5; i++)
            {
                var sessionID = Guid.NewGuid();
                var guest = Connect();
                guest.Send(new CreateSessionMessage2 { SessionID = sessionID, ProcessType = ProcessType.Guest, Tag = "PC-0" + i, Host = "pc0" + i, EncryptedEncryptionKey = publicKey.Encrypt(new byte[16], false) });
                guest.Receive<ConnectionWaitingMessage>();

                // There is no licence.
                var host = Connect();
                host.Send(new ConnectSessionMessage2 { SessionID = sessionID, ProcessType = ProcessType.Host, MaxEncryptionKeyBitLength = 128 });
                host.Receive<SessionNotLicensedMessage>();

                var secondGuest = Connect();
                secondGuest.Send(new ConnectSessionMessage2 { SessionID = sessionID, ProcessType = ProcessType.Guest, MaxEncryptionKeyBitLength = 128 });
                secondGuest.Receive<SessionAlreadyConnectedMessage>();

                var unknown = Connect();
                unknown.Send(new ConnectSessionMessage2 { SessionID = Guid.NewGuid(), ProcessType = ProcessType.Guest, MaxEncryptionKeyBitLength = 128 });
                unknown.Receive<SessionNotFoundMessage>();
            }
        }

        [Fact]
        public void UnknownSessionIsNotFoundAndInstanceTestAnswersOnSameConnection()
        {
            Start();
            var domain = relay.GetAppDomain();
            domain.DoCallBack(StoreInstanceHashCode);
            var instanceCode = (int)domain.GetData("InstanceHashCode");

            var client = Connect();
            client.Send(new ConnectSessionMessage2 { SessionID = Guid.NewGuid(), ProcessType = ProcessType.Guest, MaxEncryptionKeyBitLength = 256 });
            client.Receive<SessionNotFoundMessage>();

            client.Send(new InstanceTestMessage { TestData = new byte[] { 1, 2, 3 }, InstanceCode = instanceCode });
            var result = client.Receive<InstanceTestResultMessage>();
            Assert.True(result.IsCorrectInstance);
            Assert.Equal(new byte[] { 1, 2, 3 }, result.TestData);

            client.Send(new InstanceTestMessage { TestData = new byte[0], InstanceCode = instanceCode + 1 });
            Assert.False(client.Receive<InstanceTestResultMessage>().IsCorrectInstance);

            // Bytes before any session are not relayed: the connection is closed.
            client.SendBytes("x");
            Assert.True(client.IsClosed());
        }

        static void StoreInstanceHashCode()
        {
            AppDomain.CurrentDomain.SetData("InstanceHashCode", ServerExtensions.GetInstanceHashCode());
        }
    }

    class RelayClient : IDisposable
    {
        readonly TcpClient client = new TcpClient();
        readonly NetworkStream stream;

        public RelayClient(int port)
        {
            client.Connect(IPAddress.Loopback, port);
            stream = client.GetStream();
            stream.ReadTimeout = 30000;
        }

        /// <summary>
        /// Sends the message, its first splitAt bytes apart from the rest when given.
        /// </summary>
        public void Send(object message, int splitAt = 0)
        {
            var bytes = new MemoryStream();
            MessageSerializer.Instance.Serialize(new BinaryWriter(bytes), message);
            var data = bytes.ToArray();

            if (splitAt != 0)
            {
                stream.Write(data, 0, splitAt);
                Thread.Sleep(300);
            }

            stream.Write(data, splitAt, data.Length - splitAt);
        }

        public T Receive<T>()
        {
            return (T)MessageSerializer.Instance.Deserialize(new BinaryReader(stream), typeof(T));
        }

        public void SendBytes(string text)
        {
            var data = Encoding.ASCII.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }

        public string ReceiveBytes(int count)
        {
            return Encoding.ASCII.GetString(new BinaryReader(stream).ReadBytes(count));
        }

        public bool IsClosed()
        {
            try { return stream.Read(new byte[1], 0, 1) == 0; }
            catch (IOException) { return true; }
        }

        public void Dispose()
        {
            client.Close();
        }
    }

    /// <summary>
    /// Keeps the sessions the relay creates and grants every event on them.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class GrantingSessionManager : ISessionManager
    {
        public readonly Dictionary<Guid, Session> Sessions = new Dictionary<Guid, Session>();

        public Session CreateSession(Guid sessionID, byte[] encryptionKey, string tag, string host)
        {
            lock (Sessions)
                return Sessions[sessionID] = new Session { SessionID = sessionID, EncryptionKey = encryptionKey, Tag = tag, Host = host, Events = new List<SessionEvent>() };
        }

        public Session[] GetSessions()
        {
            lock (Sessions)
                return Sessions.Values.ToArray();
        }

        public bool DoesSessionExist(Guid sessionID)
        {
            lock (Sessions)
                return Sessions.ContainsKey(sessionID);
        }

        public void AddSessionEvent(Guid sessionID, ProcessType processType, SessionEventType eventType, string data)
        {
            lock (Sessions)
                Sessions[sessionID].Events.Add(new SessionEvent { ProcessType = processType, EventType = eventType, Data = data });
        }

        public Session CreateSession(InvitationType invitationType, string tag, string host) { throw new NotSupportedException(); }
        public Session CreateSession(Guid sessionID, string tag) { throw new NotSupportedException(); }
        public void TransferSession(Guid sessionID, string toHost) { throw new NotSupportedException(); }
        public SessionSummary[] GetSessionSummaries() { throw new NotSupportedException(); }
        public SessionSummary[] GetSessionSummaries(InvitationType invitationType) { throw new NotSupportedException(); }
        public SessionSummary[] GetSessionSummaries(string sessionGroupName, Dictionary<string, string> variables, string additionalFilter) { throw new NotSupportedException(); }
        public Guid? GetSessionID(InvitationType invitationType, string tag) { throw new NotSupportedException(); }
        public Session GetSession(Guid sessionID) { throw new NotSupportedException(); }
        public SessionSummary GetSessionSummary(Guid sessionID) { throw new NotSupportedException(); }
        public SessionSummary GetSessionSummary(InvitationType invitationType, string tag) { throw new NotSupportedException(); }
        public bool DoSessionsExist(InvitationType invitationType) { throw new NotSupportedException(); }
        public void RemoveSessionEvent(Guid sessionID, SessionEvent sessionEvent) { throw new NotSupportedException(); }
        public SessionGroupSummary[] GetSessionGroupSummaries(Dictionary<string, string> variables) { throw new NotSupportedException(); }
        public SessionGroup[] GetSessionGroups() { throw new NotSupportedException(); }
        public void SaveSessionGroups(SessionGroup[] sessionGroups) { throw new NotSupportedException(); }
        public void EnsureEligibleHost(string host) { throw new NotSupportedException(); }
        public string[] GetEligibleHosts() { throw new NotSupportedException(); }
        public long WaitForChange(long version, long milliseconds) { throw new NotSupportedException(); }
    }
}
