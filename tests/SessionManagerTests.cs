extern alias Server;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Server::Evdevo.BrisaRa;
using Xunit;

namespace Evdevo.BrisaRa.Tests
{
    /// <summary>
    /// The session manager as Program runs it: SessionManagerServiceHost in a domain of its own
    /// reading a web.config, called from another domain through ServiceChannelPool, as the relay
    /// and the web server call it. Rule tests create SessionManager itself in such a domain.
    /// </summary>
    public class SessionManagerTests : IDisposable
    {
        readonly string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        AppDomainRoot service;

        public SessionManagerTests()
        {
            var port = TestPaths.GetFreeLoopbackPort();

            // The repository's web.config with the paths moved into the test's folder and the
            // service on a free port.
            var configuration = File.ReadAllText(Path.Combine(TestPaths.RepositoryRoot, "web.config"))
                .Replace("App_Data/", directory + "/")
                .Replace("127.0.0.1:8042", "127.0.0.1:" + port);
            File.WriteAllText(Path.Combine(directory, "web.config"), configuration);
        }

        AppDomain CreateDomain(string name)
        {
            var setup = new AppDomainSetup
            {
                ApplicationBase = Path.GetDirectoryName(new Uri(typeof(SessionManagerTests).Assembly.CodeBase).LocalPath),
                ConfigurationFile = Path.Combine(directory, "web.config"),
            };
            return AppDomain.CreateDomain(name, null, setup);
        }

        void StartService()
        {
            var domain = CreateDomain("SessionManager");
            service = (AppDomainRoot)domain.CreateInstanceAndUnwrap(typeof(SessionManagerServiceHost).Assembly.FullName, typeof(SessionManagerServiceHost).FullName);
        }

        /// <summary>
        /// Closes the service host. The domains stay loaded: Mono can crash unloading a domain
        /// whose channels were open.
        /// </summary>
        void StopService()
        {
            service.Dispose();
        }

        /// <summary>
        /// Runs a method of Scenarios in a new domain reading the test's web.config.
        /// </summary>
        void Run(string scenario)
        {
            var domain = CreateDomain(scenario);
            var driver = (Driver)domain.CreateInstanceAndUnwrap(typeof(Driver).Assembly.FullName, typeof(Driver).FullName);
            var failure = driver.Run(scenario);
            Assert.True(failure == null, failure);
        }

        public void Dispose()
        {
            try
            {
                service?.Dispose();
                Directory.Delete(directory, true);
            }
            catch (Exception)
            {
            }
        }

        [Fact]
        public void CreatesEachInvitationKindAndFindsSessionsByIdAndCode()
        {
            StartService();
            Run(nameof(Scenarios.CreateAndFind));
        }

        [Fact]
        public void AddsAndRemovesEventsAndEndsSession()
        {
            StartService();
            Run(nameof(Scenarios.AddRemoveEventsAndClose));
        }

        [Fact]
        public void SavesGroupsAndSummarizesTheSessionsEachFilterSelects()
        {
            StartService();
            Run(nameof(Scenarios.GroupsAndFilters));
        }

        [Fact]
        public void KeepsAndListsEligibleHosts()
        {
            StartService();
            Run(nameof(Scenarios.EligibleHosts));
        }

        [Fact]
        public void WaitForChangeReturnsAtOnceAfterChangeAndWaitsOutTimeoutOtherwise()
        {
            StartService();
            Run(nameof(Scenarios.WaitForChange));
        }

        [Fact]
        public void SessionsAndGroupsSurviveRestart()
        {
            StartService();
            Run(nameof(Scenarios.BeforeRestart));
            StopService();

            Assert.True(File.Exists(Path.Combine(directory, "SessionGroups.xml")));
            Assert.Equal(3, Directory.GetFiles(Path.Combine(directory, "Sessions")).Length);

            StartService();
            Run(nameof(Scenarios.AfterRestart));
        }

        [Fact]
        public void WithoutLicenceHostConnectionIsRefused()
        {
            StartService();
            Run(nameof(Scenarios.NoLicence));
        }

        [Fact]
        public void SelfInvitationIsFoundAgainAndCannotBeClosed()
        {
            Run(nameof(Scenarios.SelfInvitationRules));
        }

        [Fact]
        public void GroupFiltersMatchWildcardsAndVariables()
        {
            Run(nameof(Scenarios.FilterRules));
        }

        [Fact]
        public void InvalidGroupsAndUnknownSessionsAreFaults()
        {
            Run(nameof(Scenarios.FaultRules));
        }
    }

    public class Driver : MarshalByRefObject
    {
        /// <summary>
        /// The failure as text, or null; assertion exceptions need not cross domains.
        /// </summary>
        public string Run(string scenario)
        {
            try
            {
                typeof(Scenarios).GetMethod(scenario).Invoke(null, null);
                return null;
            }
            catch (TargetInvocationException ex)
            {
                return ex.InnerException.ToString();
            }
        }
    }

    public static class Scenarios
    {
        static ISessionManagerChannel Borrow()
        {
            return ServiceChannelPool<ISessionManagerChannel>.Instance.Borrow();
        }

        static SessionManagerFaultType FaultOf(Action action)
        {
            var ex = Assert.Throws<FaultException<SessionManagerFault>>(action);
            return ex.Detail.Type;
        }

        public static void CreateAndFind()
        {
            using (var sessionManager = Borrow())
            {
                var code = sessionManager.CreateSession(InvitationType.CodeInvitation, "1234", "alice");
                var listed = sessionManager.CreateSession(InvitationType.ListedInvitation, "Printer problem", "alice");
                var email = sessionManager.CreateSession(InvitationType.EmailInvitation, "bob@example.com", "alice");
                var self = sessionManager.CreateSession(Guid.NewGuid(), new byte[32], "PC-01", "pc01");

                Assert.Equal(32, code.EncryptionKey.Length);
                Assert.Equal(SessionEventType.Created, code.Events.Single().EventType);
                Assert.Equal(InvitationType.SelfInvitation, self.InvitationType);
                Assert.Equal(4, sessionManager.GetSessions().Length);
                Assert.Equal(new[] { email.SessionID }, sessionManager.GetSessionSummaries(InvitationType.EmailInvitation).Select(s => s.SessionID));
                Assert.Equal(4, sessionManager.GetSessionSummaries().Length);

                Assert.Equal(listed.SessionID, sessionManager.GetSession(listed.SessionID).SessionID);
                Assert.Null(sessionManager.GetSession(Guid.NewGuid()));
                Assert.Equal(code.SessionID, sessionManager.GetSessionID(InvitationType.CodeInvitation, "1234"));
                Assert.Null(sessionManager.GetSessionID(InvitationType.CodeInvitation, "9999"));
                Assert.Equal("alice", sessionManager.GetSessionSummary(InvitationType.CodeInvitation, "1234").Host);
                Assert.True(sessionManager.DoSessionsExist(InvitationType.SelfInvitation));
                Assert.True(sessionManager.DoesSessionExist(self.SessionID));

                // A code is unique whatever its case; the fault names the session holding it.
                var ex = Assert.Throws<FaultException<SessionManagerFault>>(() => sessionManager.CreateSession(InvitationType.CodeInvitation, "1234", "bob"));
                Assert.Equal(SessionManagerFaultType.SessionAlreadyExists, ex.Detail.Type);
                Assert.Equal(code.SessionID, ex.Detail.SessionID);
            }
        }

        public static void AddRemoveEventsAndClose()
        {
            using (var sessionManager = Borrow())
            {
                var session = sessionManager.CreateSession(InvitationType.ListedInvitation, "Printer problem", "alice");

                sessionManager.AddSessionEvent(session.SessionID, ProcessType.Host, SessionEventType.AddedNote, "called back");
                sessionManager.AddSessionEvent(session.SessionID, ProcessType.Host, SessionEventType.AddedNote, "fixed");
                Assert.Equal("called back; fixed", sessionManager.GetSessionSummary(session.SessionID).Notes);

                // The event comes back as a copy and is still found.
                var note = sessionManager.GetSession(session.SessionID).Events.First(e => e.Data == "called back");
                sessionManager.RemoveSessionEvent(session.SessionID, note);
                Assert.Equal("fixed", sessionManager.GetSessionSummary(session.SessionID).Notes);
                Assert.Equal(SessionManagerFaultType.SessionEventDoesNotExist, FaultOf(() => sessionManager.RemoveSessionEvent(session.SessionID, note)));

                sessionManager.AddSessionEvent(session.SessionID, ProcessType.Guest, SessionEventType.Connected, null);
                Assert.Equal(1, sessionManager.GetSessionSummary(session.SessionID).GuestConnectedCount);

                sessionManager.AddSessionEvent(session.SessionID, ProcessType.Host, SessionEventType.Closed, null);
                Assert.False(sessionManager.DoesSessionExist(session.SessionID));
                Assert.Equal(SessionManagerFaultType.SessionDoesNotExist, FaultOf(() => sessionManager.AddSessionEvent(session.SessionID, ProcessType.Host, SessionEventType.AddedNote, "late")));
            }
        }

        static SessionGroup Group(string name, bool listed, bool code, bool self, string tagFilter = null, string hostFilter = null, string notesFilter = null)
        {
            return new SessionGroup { Name = name, IncludeListedInvitations = listed, IncludeCodeInvitations = code, IncludeSelfInvitations = self, TagFilter = tagFilter, HostFilter = hostFilter, NotesFilter = notesFilter };
        }

        public static void GroupsAndFilters()
        {
            using (var sessionManager = Borrow())
            {
                sessionManager.CreateSession(InvitationType.ListedInvitation, "Printer problem", "alice");
                var noted = sessionManager.CreateSession(InvitationType.ListedInvitation, "Mail", "bob");
                sessionManager.CreateSession(InvitationType.CodeInvitation, "1234", "alice");
                sessionManager.CreateSession(Guid.NewGuid(), null, "PC-01", "pc01");
                sessionManager.AddSessionEvent(noted.SessionID, ProcessType.Host, SessionEventType.AddedNote, "urgent");

                sessionManager.SaveSessionGroups(new[]
                {
                    Group("All", true, true, true),
                    Group("Machines", false, false, true, tagFilter: "PC-*"),
                    Group("Mine", true, true, false, hostFilter: "$USERNAME"),
                    Group("Urgent", true, false, false, notesFilter: "*urgent*"),
                });

                Assert.Equal(new[] { "All", "Machines", "Mine", "Urgent" }, sessionManager.GetSessionGroups().Select(g => g.Name));

                var variables = new Dictionary<string, string> { { "USERNAME", "alice" } };
                var summaries = sessionManager.GetSessionGroupSummaries(variables);
                Assert.Equal(new[] { 4, 1, 2, 1 }, summaries.Select(s => s.SessionCount));
                Assert.Equal(new[] { true, true, false, false }, summaries.Select(s => s.IncludeSelfInvitations));

                Assert.Equal(new[] { "1234", "Printer problem" }, sessionManager.GetSessionSummaries("Mine", variables, null).Select(s => s.Tag));
                Assert.Equal(new[] { "Mail" }, sessionManager.GetSessionSummaries("Mine", new Dictionary<string, string> { { "USERNAME", "bob" } }, null).Select(s => s.Tag));
                Assert.Equal(new[] { "Printer problem" }, sessionManager.GetSessionSummaries("All", null, "PRINTER").Select(s => s.Tag));
            }
        }

        public static void EligibleHosts()
        {
            using (var sessionManager = Borrow())
            {
                sessionManager.EnsureEligibleHost("alice");
                sessionManager.EnsureEligibleHost("bob");
                sessionManager.EnsureEligibleHost("alice");

                Assert.Equal(new[] { "alice", "bob" }, sessionManager.GetEligibleHosts().OrderBy(h => h));
                Assert.Equal(SessionManagerFaultType.SessionEventDoesNotExist, FaultOf(() => sessionManager.EnsureEligibleHost("")));
            }
        }

        public static void WaitForChange()
        {
            // The waits go through the endpoint of their own, as the web server's do.
            using (var sessionManager = new ServiceChannelPool<ISessionManagerChannel>("WaitForChange").Borrow())
            {
                var version = sessionManager.WaitForChange(0, 0);

                var stopwatch = Stopwatch.StartNew();
                Assert.Equal(version, sessionManager.WaitForChange(version, 1000));
                Assert.True(stopwatch.ElapsedMilliseconds >= 900, "returned after " + stopwatch.ElapsedMilliseconds);

                Thread.Sleep(5);
                sessionManager.CreateSession(InvitationType.CodeInvitation, "1234", "alice");

                stopwatch.Restart();
                var newVersion = sessionManager.WaitForChange(version, 10000);
                Assert.NotEqual(version, newVersion);
                Assert.True(stopwatch.ElapsedMilliseconds < 5000, "returned after " + stopwatch.ElapsedMilliseconds);

                // A change made while a caller waits wakes it before its timeout.
                var changer = new Thread(() => { Thread.Sleep(300); using (var other = Borrow()) other.CreateSession(InvitationType.CodeInvitation, "5678", "alice"); });
                changer.Start();
                stopwatch.Restart();
                Assert.NotEqual(newVersion, sessionManager.WaitForChange(newVersion, 10000));
                Assert.True(stopwatch.ElapsedMilliseconds < 5000, "returned after " + stopwatch.ElapsedMilliseconds);
                changer.Join();
            }
        }

        public static void BeforeRestart()
        {
            using (var sessionManager = Borrow())
            {
                sessionManager.CreateSession(InvitationType.ListedInvitation, "Printer problem", "alice");
                var self = sessionManager.CreateSession(Guid.NewGuid(), null, "PC-01", "pc01");
                var closed = sessionManager.CreateSession(InvitationType.CodeInvitation, "1234", "alice");
                sessionManager.AddSessionEvent(self.SessionID, ProcessType.Guest, SessionEventType.Connected, null);
                sessionManager.AddSessionEvent(closed.SessionID, ProcessType.Host, SessionEventType.Closed, null);
                sessionManager.SaveSessionGroups(new[] { Group("Machines", false, false, true, tagFilter: "PC-*") });
            }
        }

        public static void AfterRestart()
        {
            using (var sessionManager = Borrow())
            {
                // The closed session stays on disk only; nobody is connected after a restart.
                var summaries = sessionManager.GetSessionSummaries();
                Assert.Equal(new[] { "PC-01", "Printer problem" }, summaries.Select(s => s.Tag));
                Assert.Equal(0, summaries.Single(s => s.Tag == "PC-01").GuestConnectedCount);
                Assert.Equal(SessionEventType.Disconnected, sessionManager.GetSessions().Single(s => s.Tag == "PC-01").Events.Last().EventType);

                Assert.Equal("PC-*", sessionManager.GetSessionGroups().Single().TagFilter);
                Assert.Equal(1, sessionManager.GetSessionGroupSummaries(null).Single().SessionCount);
                Assert.Equal(new[] { "alice" }, sessionManager.GetEligibleHosts());
            }
        }

        public static void NoLicence()
        {
            using (var sessionManager = Borrow())
            {
                var session = sessionManager.CreateSession(InvitationType.CodeInvitation, "1234", "alice");

                // No licence instance for the host: refused, and nothing recorded.
                Assert.Equal(SessionManagerFaultType.ConnectedSessionsOverLimit, FaultOf(() => sessionManager.AddSessionEvent(session.SessionID, ProcessType.Host, SessionEventType.Connected, null)));
                Assert.Equal(0, sessionManager.GetSessionSummary(session.SessionID).HostConnectedCount);
                Assert.Single(sessionManager.GetSession(session.SessionID).Events);

                sessionManager.AddSessionEvent(session.SessionID, ProcessType.Guest, SessionEventType.Connected, null);
                Assert.Equal(1, sessionManager.GetSessionSummary(session.SessionID).GuestConnectedCount);
            }
        }

        static SessionManagerFault CreateFault(Action action)
        {
            return Assert.Throws<FaultException<SessionManagerFault>>(action).Detail;
        }

        public static void SelfInvitationRules()
        {
            var sessionManager = new SessionManager();
            var key = new byte[32];
            var session = sessionManager.CreateSession(Guid.NewGuid(), key, "PC-01", "pc01");

            // With a key and a host, the same host finds its session again and renames it.
            var fault = CreateFault(() => sessionManager.CreateSession(Guid.NewGuid(), key, "PC-01 renamed", "pc01"));
            Assert.Equal(SessionManagerFaultType.SessionAlreadyExists, fault.Type);
            Assert.Equal(session.SessionID, fault.SessionID);
            Assert.Equal("PC-01 renamed", sessionManager.GetSession(session.SessionID).Tag);

            sessionManager.TransferSession(session.SessionID, "pc02");
            var transferred = sessionManager.GetSession(session.SessionID);
            Assert.Equal("pc02", transferred.Host);
            Assert.Equal("pc01", transferred.Events.Last(e => e.EventType == SessionEventType.Transferred).Data);

            // Without a key, the session ID decides.
            Assert.Equal(session.SessionID, CreateFault(() => sessionManager.CreateSession(session.SessionID, "PC-01")).SessionID);
            Assert.Single(sessionManager.GetSessions());

            Assert.Equal(SessionManagerFaultType.SelfInvitationCannotBeClosed, CreateFault(() => sessionManager.AddSessionEvent(session.SessionID, ProcessType.Host, SessionEventType.Closed, null)).Type);
            Assert.True(sessionManager.DoesSessionExist(session.SessionID));
        }

        public static void FilterRules()
        {
            var sessionManager = new SessionManager();
            foreach (var tag in new[] { "pc-a1x", "PC-1", "PC(1)", "Lab" })
                sessionManager.CreateSession(InvitationType.ListedInvitation, tag, "alice");

            sessionManager.SaveSessionGroups(new[]
            {
                Group("Wildcard", true, false, false, tagFilter: "PC-?1*"),
                Group("Literal", true, false, false, tagFilter: "PC(1)"),
                Group("Variable", true, false, false, tagFilter: "$PREFIX*"),
            });

            Assert.Equal(new[] { "pc-a1x" }, sessionManager.GetSessionSummaries("Wildcard", null, null).Select(s => s.Tag));
            Assert.Equal(new[] { "PC(1)" }, sessionManager.GetSessionSummaries("Literal", null, null).Select(s => s.Tag));

            // Each set of variables gets its own result; a variable expanding to nothing leaves "*".
            Assert.Equal(new[] { "Lab" }, sessionManager.GetSessionSummaries("Variable", new Dictionary<string, string> { { "PREFIX", "La" } }, null).Select(s => s.Tag));
            Assert.Equal(3, sessionManager.GetSessionSummaries("Variable", new Dictionary<string, string> { { "PREFIX", "PC" } }, null).Length);
            Assert.Equal(4, sessionManager.GetSessionSummaries("Variable", new Dictionary<string, string> { { "PREFIX", "" } }, null).Length);

            // New sessions show in a group read before.
            sessionManager.CreateSession(InvitationType.ListedInvitation, "PC-b1", "alice");
            Assert.Equal(2, sessionManager.GetSessionSummaries("Wildcard", null, null).Length);
        }

        public static void FaultRules()
        {
            var sessionManager = new SessionManager();

            Assert.Equal(SessionManagerFaultType.InvalidSessionGroups, CreateFault(() => sessionManager.SaveSessionGroups(new[] { Group("", true, true, true) })).Type);
            Assert.Equal(SessionManagerFaultType.InvalidSessionGroups, CreateFault(() => sessionManager.SaveSessionGroups(new[] { Group("None", false, false, false) })).Type);
            Assert.Equal(SessionManagerFaultType.InvalidSessionGroups, CreateFault(() => sessionManager.SaveSessionGroups(new[] { Group("A", true, true, true), Group("A", true, false, false) })).Type);
            Assert.Empty(sessionManager.GetSessionGroups());

            Assert.Equal(SessionManagerFaultType.SessionGroupNotFound, CreateFault(() => sessionManager.GetSessionSummaries("Missing", null, null)).Type);
            Assert.Equal(SessionManagerFaultType.SessionDoesNotExist, CreateFault(() => sessionManager.TransferSession(Guid.NewGuid(), "bob")).Type);
            Assert.Null(sessionManager.GetSessionSummary(Guid.NewGuid()));
        }
    }
}
