/*
 * Keeps the server's remote sessions in memory and persists each one as an XML file named by its
 * session ID, plus one XML file holding the session groups. Most public calls take syncLock, run
 * RunMaintenance first (license revalidation, eligible-host expiry and self-invitation expiry,
 * each on its own timer), then read or change sessionInfos, where each entry pairs a Session with
 * a SessionSummary refreshed from the session's events. Changes that can alter group results clear
 * sessionGroupInfoCache, and changes call IncrementVersion, which stamps a new version and wakes
 * callers blocked in WaitForChange. Host connections hold license instances, tracked per session
 * in sessionLicenseInstanceMap.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// A single instance with multiple concurrency serves all calls on concurrent threads, so every
    /// piece of mutable state below is read and written only while holding syncLock.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public sealed class SessionManager : ISessionManager, IDisposable
    {
        object traceSource = Singleton<Toolkit>.Instance.CreateTraceSource(typeof(SessionManager).Name);

        private string sessionDirectoryPath;
        private string sessionGroupFilePath;

        private TimeSpan selfInvitationExpireTimeSpan;
        private TimeSpan hostEligibleExpireTimeSpan;

        /// <summary>
        /// Each entry is (Session, SessionSummary); the summary must be refreshed from the session
        /// after every change to its events, tag or host, or group filters and counts go stale.
        /// </summary>
        private SessionInfoCollection sessionInfos;
        private SessionGroupCollection sessionGroups;
        /// <summary>
        /// Maps a session ID to the license instance it holds; a key being present means that
        /// session currently consumes one instance.
        /// </summary>
        private Dictionary<Guid, Guid> sessionLicenseInstanceMap;
        private LicenseManager licenseManager;

        private DateTime licenseDefaultPathLastWriteTime;
        /// <summary>
        /// These three start at DateTime.MinValue, so the first RunMaintenance call checks the
        /// license file time and revalidates licenses.
        /// </summary>
        private DateTime timeToValidateLicense;
        private DateTime timeToCheckLicenseLastWriteTime;
        private DateTime timeToCheckExpiration;

        /// <summary>
        /// Keys are either a group name string, for groups whose filters use no '$' variables, or a
        /// Tuple of (group name, hash of the variables), so results that depend on caller variables
        /// are cached per variable set.
        /// </summary>
        private Dictionary<object, Tuple<SessionGroupSummary, SessionSummary[]>> sessionGroupInfoCache;
        /// <summary>
        /// Host name to the UTC time it was last seen eligible; entries older than
        /// hostEligibleExpireTimeSpan are dropped by RunMaintenance.
        /// </summary>
        private Dictionary<string, DateTime> eligibleHosts;

        private object syncLock;
        /// <summary>
        /// A millisecond count from Toolkit taken at the last change, not a running counter;
        /// WaitForChange callers compare it for equality with the value they last saw.
        /// </summary>
        private long version;

        public SessionManager()
        {
            // Both paths come from app settings and are resolved against the application base
            // directory; AssertNonNull rejects a missing setting before any state is built.
            var sessionDirectoryRelativePath = ServerExtensions.AssertNonNull(ConfigurationManager.AppSettings["SessionDirectoryPath"]);
            sessionDirectoryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sessionDirectoryRelativePath);

            var sessionGroupFileRelativePath = ServerExtensions.AssertNonNull(ConfigurationManager.AppSettings["SessionGroupFilePath"]);
            sessionGroupFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sessionGroupFileRelativePath);

            // Double.Parse throws on a missing or non-numeric setting, so construction fails
            // instead of running with an undefined expiry window.
            selfInvitationExpireTimeSpan = TimeSpan.FromSeconds(Double.Parse(ConfigurationManager.AppSettings["SelfInvitationExpireSeconds"]));
            hostEligibleExpireTimeSpan = TimeSpan.FromSeconds(Double.Parse(ConfigurationManager.AppSettings["HostEligibleExpireSeconds"]));

            licenseManager = new LicenseManager();
            licenseManager.LoadLicensesFromDefaultPath();
            licenseDefaultPathLastWriteTime = licenseManager.GetDefaultPathLastWriteTime();

            sessionInfos = new SessionInfoCollection();
            sessionLicenseInstanceMap = new Dictionary<Guid, Guid>();

            syncLock = new object();

            // A missing or unreadable group file yields null from TryXmlLoad, and the service
            // starts with an empty group list.
            sessionGroups = ServerExtensions.TryXmlLoad<SessionGroupCollection>(sessionGroupFilePath) ?? new SessionGroupCollection();
            sessionGroupInfoCache = new Dictionary<object, Tuple<SessionGroupSummary, SessionSummary[]>>();
            eligibleHosts = new Dictionary<string, DateTime>();

            version = Singleton<Toolkit>.Instance.GetMillisecondCount();

            var utcNow = DateTime.UtcNow;

            // Pushing the expiry check one interval ahead keeps the RunMaintenance call at the end
            // of the constructor from expiring self-invitations that were just loaded.
            timeToCheckExpiration = utcNow + ServerConstants.CheckExpirationInterval;

            if (Directory.Exists(sessionDirectoryPath))
            {
                // Rebuilds the in-memory state from every session file in the directory; a file
                // that fails to load comes back null and is skipped.
                foreach (var sessionFilePath in Directory.GetFiles(sessionDirectoryPath, ServerConstants.GuidFileFilter))
                {
                    var session = TryLoadSession(sessionFilePath);

                    if (session != null)
                    {
                        var lastEvent = session.Events.LastOrDefault();
                        // A session with no events counts as last active at DateTime.MinValue,
                        // which puts it outside any positive expiry window.
                        var lastTime = lastEvent == null ? DateTime.MinValue : lastEvent.Time;

                        // A non-self-invitation host that was active within the eligibility window
                        // is marked eligible again, keeping the later of any stored time and now.
                        if (session.InvitationType != InvitationType.SelfInvitation && (utcNow - lastTime) < hostEligibleExpireTimeSpan)
                        {
                            var time = eligibleHosts.TryGetValue(session.Host);
                            eligibleHosts[session.Host] = time > utcNow ? time : utcNow;
                        }

                        // Closed sessions are left out unless they are self-invitations, which can
                        // never be closed through AddSessionEvent.
                        if (session.InvitationType == InvitationType.SelfInvitation || !session.HasEventType(SessionEventType.Closed))
                        {
                            var sessionInfo = CreateSessionInfo(session);

                            // No process can still be connected after a restart, so one
                            // Disconnected event is appended per connection the summary counts;
                            // for example HostConnectedCount 2 and GuestConnectedCount 1 append
                            // two Host and one Guest Disconnected events.
                            for (int i = 0; i < sessionInfo.Item2.HostConnectedCount; i++)
                                session.Events.Add(new SessionEvent { ProcessType = ProcessType.Host, EventType = SessionEventType.Disconnected, Time = utcNow });

                            for (int i = 0; i < sessionInfo.Item2.GuestConnectedCount; i++)
                                session.Events.Add(new SessionEvent { ProcessType = ProcessType.Guest, EventType = SessionEventType.Disconnected, Time = utcNow });

                            // The summary is refreshed and the file rewritten only when events
                            // were appended, so untouched sessions are not re-saved.
                            if (sessionInfo.Item2.HostConnectedCount != 0 || sessionInfo.Item2.GuestConnectedCount != 0)
                            {
                                sessionInfo.Item2.RefreshFromSession(session);
                                TrySaveSession(session);
                            }

                            // Self-invitations are kept only if the expiry span is negative or
                            // their last event falls inside the span; all other invitation types
                            // are always kept.
                            if (session.InvitationType != InvitationType.SelfInvitation || selfInvitationExpireTimeSpan.Ticks < 0 || (utcNow - lastTime) < selfInvitationExpireTimeSpan)
                                sessionInfos.AddSorted(sessionInfo);
                        }
                    }
                }
            }

            // Runs here without holding syncLock, since no other caller can reach this instance
            // before construction finishes.
            RunMaintenance();
        }

        public void Dispose()
        {
            // Wakes every thread blocked in WaitForChange so it returns with the current version
            // instead of waiting for its timeout.
            lock (syncLock)
                Monitor.PulseAll(syncLock);
        }

        /// <summary>
        /// Performs periodic work lazily inside other calls instead of on a timer; callers already
        /// hold syncLock, which IncrementVersion needs for Monitor.PulseAll.
        /// </summary>
        private void RunMaintenance()
        {
            var utcNow = DateTime.UtcNow;

            var shouldValidateLicense = utcNow > timeToValidateLicense;

            // The license file's write time is polled only once per LicenseFileWriteTimeInterval;
            // any change forces revalidation even before LicenseRevalidationInterval has passed.
            if (utcNow > timeToCheckLicenseLastWriteTime)
            {
                var path = licenseManager.GetDefaultPathLastWriteTime();

                shouldValidateLicense |= path != licenseDefaultPathLastWriteTime;
                licenseDefaultPathLastWriteTime = path;

                timeToCheckLicenseLastWriteTime = utcNow + ServerConstants.LicenseFileWriteTimeInterval;

                Singleton<Toolkit>.Instance.TraceMessage(traceSource, "Checked license write time");
            }

            if (shouldValidateLicense)
            {
                try
                {
                    // Reloads the license file and then re-acquires one instance for each session
                    // that held one, so a reduced license limit is applied to running sessions.
                    licenseManager.LoadLicensesFromDefaultPath();

                    // The keys are copied to an array because the loop removes entries from the
                    // map when an acquisition fails.
                    var sessionIDs = sessionLicenseInstanceMap.Keys.ToArray();

                    for (var i = 0; i < sessionIDs.Length; i++)
                    {
                        var sessionID = sessionIDs[i];

                        try
                        {
                            sessionLicenseInstanceMap[sessionID] = licenseManager.AcquireInstance(LicenseAcquisitionParameters.Default);
                        }
                        catch (LicenseAcquisitionException ex)
                        {
                            Singleton<Toolkit>.Instance.TraceHandledException(ex);

                            // A session that can no longer get an instance loses it and gets a
                            // host ConcurrencyExceeded event, which is saved and bumps the version
                            // through AddSessionEvent.
                            sessionLicenseInstanceMap.Remove(sessionID);
                            sessionGroupInfoCache.Clear();

                            var sessionInfo = sessionInfos.TryGetValue(sessionID);
                            if (sessionInfo?.Item1 != null)
                            {
                                AddSessionEvent(sessionInfo, ProcessType.Host, SessionEventType.ConcurrencyExceeded, null);
                                sessionInfo.Item2.RefreshFromSession(sessionInfo.Item1);
                            }
                        }
                    }

                    Singleton<Toolkit>.Instance.TraceMessage(traceSource, "Validated licenses");
                }
                catch (Exception ex)
                {
                    Singleton<Toolkit>.Instance.TraceHandledException(ex);

                    // Any other failure drops all in-memory sessions and license instances, then
                    // rethrows so the calling operation fails; timeToValidateLicense is not
                    // advanced, so the next call tries again.
                    sessionInfos.Clear();
                    sessionLicenseInstanceMap.Clear();
                    sessionGroupInfoCache.Clear();

                    IncrementVersion();

                    throw;
                }

                timeToValidateLicense = utcNow + ServerConstants.LicenseRevalidationInterval;
            }

            if (utcNow > timeToCheckExpiration)
            {
                // A zero or negative span turns off eligible-host expiry; the pairs are copied so
                // entries can be removed while looping.
                if (hostEligibleExpireTimeSpan.Ticks > 0)
                {
                    var keyValuePairs = eligibleHosts.ToArray();

                    for (var i = 0; i < keyValuePairs.Length; i++)
                    {
                        var kvp = keyValuePairs[i];

                        if ((utcNow - kvp.Value) > hostEligibleExpireTimeSpan)
                        {
                            eligibleHosts.Remove(kvp.Key);
                            IncrementVersion();
                        }
                    }

                    Singleton<Toolkit>.Instance.TraceMessage(traceSource, "Maintained eligible hosts");
                }

                // A zero or negative span turns off self-invitation expiry here.
                if (selfInvitationExpireTimeSpan.Ticks > 0)
                {
                    // This local shadows the field, which is why removal below goes through
                    // this.sessionInfos.
                    var sessionInfos = this.sessionInfos.ToArray();

                    for (var i = 0; i < sessionInfos.Length; i++)
                    {
                        var sessionInfo = sessionInfos[i];

                        // Only self-invitations with no connected guest and no license instance
                        // can expire; the age is taken from the last Guest event, and a session
                        // with no Guest event expires at once.
                        if (sessionInfo.Item1.InvitationType == InvitationType.SelfInvitation && sessionInfo.Item2.GuestConnectedCount == 0 && !sessionLicenseInstanceMap.ContainsKey(sessionInfo.Item1.SessionID))
                        {
                            var sessionEvent = sessionInfo.Item1.Events.LastOrDefault(e => e.ProcessType == ProcessType.Guest);

                            if (sessionEvent == null || (utcNow - sessionEvent.Time) > selfInvitationExpireTimeSpan)
                            {
                                // Removal affects memory only; the session file stays on disk, so
                                // CreateSession by ID can reload it later.
                                this.sessionInfos.Remove(sessionInfo);
                                sessionGroupInfoCache.Clear();

                                IncrementVersion();
                            }
                        }
                    }

                    Singleton<Toolkit>.Instance.TraceMessage(traceSource, "Maintained self invitation sessions");
                }

                timeToCheckExpiration = utcNow + ServerConstants.CheckExpirationInterval;
            }
        }

        private void ThrowSessionAlreadyExists(Session otherSession)
        {
            var message = String.Format("Session '{0}' already exists.", otherSession.Tag);
            // The fault carries the existing session's ID so callers can find the session that
            // blocked creation, while the message shows its tag.
            var faultDetail = new SessionManagerFault { Type = SessionManagerFaultType.SessionAlreadyExists, SessionID = otherSession.SessionID };

            throw new FaultException<SessionManagerFault>(faultDetail, message);
        }

        private void ThrowSessionGroupNotFound(string sessionGroupName)
        {
            var message = String.Format("Session group '{0}' does not exist.", sessionGroupName);
            var faultDetail = new SessionManagerFault { Type = SessionManagerFaultType.SessionGroupNotFound };

            throw new FaultException<SessionManagerFault>(faultDetail, message);
        }

        private Tuple<Session, SessionSummary> CreateSessionInfo(Session session)
        {
            // Builds the summary from the session's current state; the pair is what sessionInfos
            // stores and what the ID-based lookups return.
            var sessionInfo = new SessionSummary();
            sessionInfo.RefreshFromSession(session);

            return Tuple.Create(session, sessionInfo);
        }

        /// <summary>
        /// Returns the session entry or throws a SessionDoesNotExist fault. A missing ID comes back
        /// from TryGetValue as null.
        /// </summary>
        private Tuple<Session, SessionSummary> DemandSessionInfo(Guid sessionID)
        {
            var sessionInfo = sessionInfos.TryGetValue(sessionID);

            if (sessionInfo?.Item1 == null)
            {
                var faultDetail = new SessionManagerFault { Type = SessionManagerFaultType.SessionDoesNotExist, SessionID = sessionID };

                throw new FaultException<SessionManagerFault>(faultDetail, "Session does not exist.");
            }

            return sessionInfo;
        }

        private void AddSessionEvent(Tuple<Session, SessionSummary> sessionInfo, ProcessType processType, SessionEventType eventType, string data)
        {
            // Times are UTC, which is what the expiry checks in RunMaintenance and the constructor
            // subtract from DateTime.UtcNow.
            var sessionEvent = new SessionEvent { ProcessType = processType, EventType = eventType, Data = data, Time = DateTime.UtcNow };

            sessionInfo.Item1.Events.Add(sessionEvent);
            // The summary is refreshed before saving so counts derived from events, such as
            // HostConnectedCount, match the file and the next caller.
            sessionInfo.Item2.RefreshFromSession(sessionInfo.Item1);

            TrySaveSession(sessionInfo.Item1);

            IncrementVersion();
        }

        private void RemoveSessionEvent(Tuple<Session, SessionSummary> sessionInfo, SessionEvent sessionEvent)
        {
            // Removes one event from the list, then refreshes, saves and bumps the version in the
            // same order as AddSessionEvent.
            sessionInfo.Item1.Events.Remove(sessionEvent);
            sessionInfo.Item2.RefreshFromSession(sessionInfo.Item1);

            TrySaveSession(sessionInfo.Item1);

            IncrementVersion();
        }

        private Session TryLoadSession(Guid sessionID)
        {
            // The file name is the session ID's default string form, the same name TrySaveSession
            // writes.
            var filePath = Path.Combine(sessionDirectoryPath, sessionID.ToString());

            return TryLoadSession(filePath);
        }

        private Session TryLoadSession(string filePath)
        {
            return ServerExtensions.TryXmlLoad<Session>(filePath);
        }

        private void TrySaveSession(Session session)
        {
            // Each session is written to its own file, so saving one session leaves every other
            // session file untouched.
            var filePath = Path.Combine(sessionDirectoryPath, session.SessionID.ToString());

            Extensions.Try(() =>
            {
                ServerExtensions.SafeXmlSave(filePath, session);
            });
        }

        private void TrySaveSessionGroups()
        {
            Extensions.Try(() =>
            {
                ServerExtensions.SafeXmlSave(sessionGroupFilePath, sessionGroups);
            });
        }

        /// <summary>
        /// Must run while holding syncLock, because Monitor.PulseAll throws
        /// SynchronizationLockException when the calling thread does not own the monitor.
        /// </summary>
        private void IncrementVersion()
        {
            version = Singleton<Toolkit>.Instance.GetMillisecondCount();
            Monitor.PulseAll(syncLock);
        }

        /// <summary>
        /// Creates a host-side session with a new random ID, a 32-byte encryption key and a host
        /// Created event; the object is built outside the lock and only registered inside it.
        /// </summary>
        public Session CreateSession(InvitationType invitationType, string tag, string host)
        {
            var sessionEvent = new SessionEvent { ProcessType = ProcessType.Host, EventType = SessionEventType.Created, Time = DateTime.UtcNow };

            var session = new Session
            {
                SessionID = Guid.NewGuid(),
                InvitationType = invitationType,
                Tag = tag,
                Host = host,
                EncryptionKey = Singleton<Toolkit>.Instance.GenerateEncryptionBytes(32),
                Events = new List<SessionEvent> { sessionEvent }
            };

            var sessionInfo = CreateSessionInfo(session);

            lock (syncLock)
            {
                RunMaintenance();

                // Code invitations need a unique tag, compared ignoring case; for example, with
                // "Abc" already present, creating "ABC" throws SessionAlreadyExists and nothing is
                // added or saved.
                if (invitationType == InvitationType.CodeInvitation)
                {
                    var otherSession = sessionInfos.FirstOrDefault(si => si.Item1.InvitationType == InvitationType.CodeInvitation && String.Equals(si.Item1.Tag, tag, StringComparison.InvariantCultureIgnoreCase))?.Item1;

                    if (otherSession != null)
                        ThrowSessionAlreadyExists(otherSession);
                }

                sessionInfos.AddSorted(sessionInfo);
                sessionGroupInfoCache.Clear();

                TrySaveSession(session);

                IncrementVersion();
            }

            return session;
        }

        /// <summary>
        /// Passing no key and no host makes the overload below look the self-invitation up by
        /// session ID.
        /// </summary>
        public Session CreateSession(Guid sessionID, string tag)
        {
            return CreateSession(sessionID, null, tag, null);
        }

        /// <summary>
        /// Registers a guest-side self-invitation; if a matching one already exists or is on disk,
        /// the call records any new tag or host and then throws SessionAlreadyExists carrying that
        /// session's ID, so a new session is returned only when none was found.
        /// </summary>
        public Session CreateSession(Guid sessionID, byte[] encryptionKey, string tag, string host)
        {
            var sessionEvent = new SessionEvent { ProcessType = ProcessType.Guest, EventType = SessionEventType.Created, Time = DateTime.UtcNow };

            var session = new Session
            {
                SessionID = sessionID,
                InvitationType = InvitationType.SelfInvitation,
                Tag = tag,
                Host = host,
                EncryptionKey = encryptionKey ?? Singleton<Toolkit>.Instance.GenerateEncryptionBytes(32),
                Events = new List<SessionEvent> { sessionEvent }
            };

            lock (syncLock)
            {
                RunMaintenance();

                // The cache is cleared up front because every path below can add a session or
                // change a tag or host.
                sessionGroupInfoCache.Clear();

                var sessionInfo = default(Tuple<Session, SessionSummary>);

                // Chooses the match rule: no key matches by session ID, a key with a host matches
                // by Host, and a key without a host matches by Tag, both compared exactly.
                if (encryptionKey == null)
                {
                    sessionInfo = sessionInfos.FirstOrDefault(si => si.Item1.InvitationType == InvitationType.SelfInvitation && si.Item1.SessionID == sessionID);
                }
                else if (!String.IsNullOrEmpty(host))
                {
                    sessionInfo = sessionInfos.FirstOrDefault(si => si.Item1.InvitationType == InvitationType.SelfInvitation && si.Item1.Host == host);
                }
                else
                {
                    sessionInfo = sessionInfos.FirstOrDefault(si => si.Item1.InvitationType == InvitationType.SelfInvitation && si.Item1.Tag == tag);
                }

                if (sessionInfo != default(Tuple<Session, SessionSummary>))
                {
                    // Only a changed tag or host triggers a refresh, re-sort, save and version
                    // bump; the existing session keeps its own ID and key.
                    if (sessionInfo.Item1.Tag != tag || sessionInfo.Item1.Host != host)
                    {
                        sessionInfo.Item1.Tag = tag;
                        sessionInfo.Item1.Host = host;

                        sessionInfo.Item2.RefreshFromSession(sessionInfo.Item1);

                        // The collection is ordered by Tag, so changing a tag in place requires a
                        // re-sort.
                        sessionInfos.Sort();

                        TrySaveSession(sessionInfo.Item1);

                        IncrementVersion();
                    }

                    // Postpones the next self-invitation expiry sweep, giving the session just
                    // touched a full interval before it can expire.
                    timeToCheckExpiration = DateTime.UtcNow + ServerConstants.CheckExpirationInterval;

                    ThrowSessionAlreadyExists(sessionInfo.Item1);
                }
                else
                {
                    // A session not in memory may still have a file, for example after expiring
                    // from memory; it is reloaded under its stored data with the new tag and
                    // reported as existing.
                    var previousSession = TryLoadSession(sessionID);

                    if (previousSession != null)
                    {
                        previousSession.Tag = tag;

                        sessionInfo = CreateSessionInfo(previousSession);

                        sessionInfos.AddSorted(sessionInfo);

                        TrySaveSession(sessionInfo.Item1);

                        IncrementVersion();

                        timeToCheckExpiration = DateTime.UtcNow + ServerConstants.CheckExpirationInterval;

                        ThrowSessionAlreadyExists(sessionInfo.Item1);
                    }
                    else
                    {
                        var newSessionInfo = CreateSessionInfo(session);

                        sessionInfos.AddSorted(newSessionInfo);

                        IncrementVersion();

                        TrySaveSession(session);
                    }
                }
            }

            return session;
        }

        /// <summary>
        /// Records a Transferred event whose data is the previous host, then switches Host; the
        /// second refresh and save are needed because AddSessionEvent saved the session before Host
        /// changed.
        /// </summary>
        public void TransferSession(Guid sessionID, string toHost)
        {
            lock (syncLock)
            {
                RunMaintenance();

                // Throws SessionDoesNotExist for an unknown ID before anything is recorded.
                var sessionInfo = DemandSessionInfo(sessionID);

                AddSessionEvent(sessionInfo, ProcessType.Host, SessionEventType.Transferred, sessionInfo.Item1.Host);
                sessionInfo.Item1.Host = toHost;
                sessionInfo.Item2.RefreshFromSession(sessionInfo.Item1);

                sessionGroupInfoCache.Clear();

                IncrementVersion();

                TrySaveSession(sessionInfo.Item1);
            }
        }

        public Session[] GetSessions()
        {
            Session[] sessions;

            lock (syncLock)
            {
                RunMaintenance();

                // Returns the live Session objects held in memory, in collection order, not
                // copies.
                sessions = sessionInfos
                    .Select(si => si.Item1)
                    .ToArray();
            }

            return sessions;
        }

        public SessionSummary[] GetSessionSummaries()
        {
            SessionSummary[] sessions;

            lock (syncLock)
            {
                RunMaintenance();

                sessions = sessionInfos
                    .Select(si => si.Item2)
                    .ToArray();
            }

            return sessions;
        }

        public SessionSummary[] GetSessionSummaries(InvitationType invitationType)
        {
            SessionSummary[] sessions;

            lock (syncLock)
            {
                RunMaintenance();

                sessions = sessionInfos
                    .Where(si => si.Item1.InvitationType == invitationType)
                    .Select(si => si.Item2)
                    .ToArray();
            }

            return sessions;
        }

        public SessionSummary[] GetSessionSummaries(string sessionGroupName, Dictionary<string, string> variables, string additionalFilter)
        {
            SessionSummary[] sessionSummaries;

            lock (syncLock)
            {
                RunMaintenance();

                // Group results come from the cache when present, so repeated calls between
                // changes reuse the same filtered array.
                var info = GetSessionGroupInfo(sessionGroupName, variables);

                var allSessionSummaries = info.Item2;

                // With no extra filter, the array held in sessionGroupInfoCache is returned as it
                // is.
                if (String.IsNullOrEmpty(additionalFilter))
                    return allSessionSummaries;

                // The extra filter is a case-insensitive substring match on Host, Tag or Notes;
                // for example "lab" matches a host named "Lab-07" and a note containing
                // "collaborate".
                sessionSummaries = allSessionSummaries.Where(s => (s.Host != null && s.Host.IndexOf(additionalFilter, StringComparison.InvariantCultureIgnoreCase) != -1) ||
                    (s.Tag != null && s.Tag.IndexOf(additionalFilter, StringComparison.InvariantCultureIgnoreCase) != -1) ||
                    (s.Notes != null && s.Notes.IndexOf(additionalFilter, StringComparison.InvariantCultureIgnoreCase) != -1)).ToArray();
            }

            return sessionSummaries;
        }

        public Guid? GetSessionID(InvitationType invitationType, string tag)
        {
            Guid? sessionID;

            lock (syncLock)
            {
                RunMaintenance();

                // Returns the first match in the collection's Tag-then-ID order, comparing tags
                // ignoring case, or null when none matches.
                sessionID = sessionInfos
                    .Where(si => si.Item1.InvitationType == invitationType && String.Equals(si.Item1.Tag, tag, StringComparison.InvariantCultureIgnoreCase))
                    .Select(si => (Guid?)si.Item1.SessionID)
                    .FirstOrDefault();
            }

            return sessionID;
        }

        public Session GetSession(Guid sessionID)
        {
            Session sessions;

            lock (syncLock)
            {
                RunMaintenance();

                // An unknown ID gives null here instead of the fault DemandSessionInfo would
                // throw.
                var info = sessionInfos.TryGetValue(sessionID);

                sessions = info?.Item1;
            }

            return sessions;
        }

        public SessionSummary GetSessionSummary(Guid sessionID)
        {
            SessionSummary sessionSummary;

            lock (syncLock)
            {
                RunMaintenance();

                sessionSummary = sessionInfos.TryGetValue(sessionID)?.Item2;
            }

            return sessionSummary;
        }

        public SessionSummary GetSessionSummary(InvitationType invitationType, string tag)
        {
            SessionSummary sessionSummary;

            lock (syncLock)
            {
                RunMaintenance();

                // Returns the first match in Tag-then-ID order, or null when no session of that
                // type has the tag.
                sessionSummary = sessionInfos
                    .Where(si => si.Item1.InvitationType == invitationType && String.Equals(si.Item1.Tag, tag, StringComparison.InvariantCultureIgnoreCase))
                    .Select(si => si.Item2)
                    .FirstOrDefault();
            }

            return sessionSummary;
        }

        public bool DoSessionsExist(InvitationType invitationType)
        {
            bool exist;

            lock (syncLock)
            {
                RunMaintenance();

                exist = sessionInfos.Any(si => si.Item1.InvitationType == invitationType);
            }

            return exist;
        }

        public bool DoesSessionExist(Guid sessionID)
        {
            bool exist;

            lock (syncLock)
            {
                RunMaintenance();

                exist = sessionInfos.Contains(sessionID);
            }

            return exist;
        }

        /// <summary>
        /// Checks run before the event is stored: closing a self-invitation is refused, and a host
        /// connect that cannot get a license instance throws ConnectedSessionsOverLimit without
        /// recording the event.
        /// </summary>
        public void AddSessionEvent(Guid sessionID, ProcessType processType, SessionEventType eventType, string data)
        {
            lock (syncLock)
            {
                RunMaintenance();

                var sessionInfo = DemandSessionInfo(sessionID);

                if (eventType == SessionEventType.Closed && sessionInfo.Item1.InvitationType == InvitationType.SelfInvitation)
                {
                    var faultDetail = new SessionManagerFault { Type = SessionManagerFaultType.SelfInvitationCannotBeClosed, SessionID = sessionID };

                    throw new FaultException<SessionManagerFault>(faultDetail, "Cannot end self-invitation session.");
                }

                // A session acquires at most one license instance; further host connects while it
                // holds one do not acquire another.
                if (eventType == SessionEventType.Connected && processType == ProcessType.Host && !sessionLicenseInstanceMap.ContainsKey(sessionInfo.Item1.SessionID))
                {
                    try
                    {
                        sessionLicenseInstanceMap[sessionInfo.Item1.SessionID] = licenseManager.AcquireInstance(LicenseAcquisitionParameters.Default);
                    }
                    catch (LicenseAcquisitionException ex)
                    {
                        var faultDetail = new SessionManagerFault { Type = SessionManagerFaultType.ConnectedSessionsOverLimit, SessionID = sessionID };

                        throw new FaultException<SessionManagerFault>(faultDetail, ex.Message);
                    }
                }

                var licenseInstanceID = default(Guid);

                // HostConnectedCount is read before this event is added, so a value of 1 means
                // this disconnect or close ends the last host connection and its instance is
                // released.
                if (((processType == ProcessType.Host && eventType == SessionEventType.Disconnected) || eventType == SessionEventType.Closed) &&
                    sessionInfo.Item2.HostConnectedCount == 1 && sessionLicenseInstanceMap.TryGetValue(sessionInfo.Item1.SessionID, out licenseInstanceID))
                {
                    licenseManager.ReleaseInstance(licenseInstanceID);
                    sessionLicenseInstanceMap.Remove(sessionInfo.Item1.SessionID);
                }

                // A closed session leaves the in-memory collection, but the event below is still
                // appended and saved, so the file records Closed and the constructor skips it on
                // restart.
                if (eventType == SessionEventType.Closed)
                {
                    sessionGroupInfoCache.Clear();

                    sessionInfos.Remove(sessionInfo);
                }

                // A rename can change how the session matches group filters, so the cached group
                // results are dropped.
                if (eventType == SessionEventType.Renamed)
                    sessionGroupInfoCache.Clear();

                AddSessionEvent(sessionInfo, processType, eventType, data);
            }
        }

        public void RemoveSessionEvent(Guid sessionID, SessionEvent sessionEvent)
        {
            lock (syncLock)
            {
                RunMaintenance();

                var sessionInfo = DemandSessionInfo(sessionID);

                // The event must already be in the session's list; otherwise
                // SessionEventDoesNotExist is thrown and nothing changes.
                if (!sessionInfo.Item1.Events.Contains(sessionEvent))
                {
                    var faultDetail = new SessionManagerFault { Type = SessionManagerFaultType.SessionEventDoesNotExist };

                    throw new FaultException<SessionManagerFault>(faultDetail, "Event does not exist.");
                }

                if (sessionEvent.EventType == SessionEventType.Renamed)
                    sessionGroupInfoCache.Clear();

                RemoveSessionEvent(sessionInfo, sessionEvent);
            }
        }

        public SessionGroupSummary[] GetSessionGroupSummaries(Dictionary<string, string> variables)
        {
            SessionGroupSummary[] sessionGroupSummaries;

            lock (syncLock)
            {
                RunMaintenance();

                // Each group's summary goes through GetSessionGroupInfo, so these calls also fill
                // the cache that later calls to GetSessionSummaries reuse.
                sessionGroupSummaries = sessionGroups.Select(sg => GetSessionGroupInfo(sg.Name, variables).Item1).ToArray();
            }

            return sessionGroupSummaries;
        }

        public SessionGroup[] GetSessionGroups()
        {
            SessionGroup[] sessionGroups;

            lock (syncLock)
            {
                RunMaintenance();

                sessionGroups = this.sessionGroups.ToArray();
            }

            return sessionGroups;
        }

        public void SaveSessionGroups(SessionGroup[] sessionGroups)
        {
            // Rejects the whole set when it is null, any name is empty, any group includes no
            // invitation type, or names repeat; for example two groups named "A" give one distinct
            // name for two groups.
            if (sessionGroups == null || sessionGroups.Any(sg => String.IsNullOrEmpty(sg.Name)) ||
                sessionGroups.Any(sg => !sg.IncludeListedInvitations && !sg.IncludeCodeInvitations && !sg.IncludeEmailInvitations && !sg.IncludeSelfInvitations) ||
                sessionGroups.Select(sg => sg.Name).Distinct().Count() != sessionGroups.Length)
            {
                var faultDetail = new SessionManagerFault { Type = SessionManagerFaultType.InvalidSessionGroups };

                throw new FaultException<SessionManagerFault>(faultDetail, "Invalid session groups.");
            }

            lock (syncLock)
            {
                RunMaintenance();

                // Replaces the groups in place after validation passed, then persists them and
                // wakes waiting callers.
                this.sessionGroups.Clear();
                sessionGroupInfoCache.Clear();

                foreach (var sessionGroup in sessionGroups)
                    this.sessionGroups.Add(sessionGroup);

                TrySaveSessionGroups();

                IncrementVersion();
            }
        }

        public void EnsureEligibleHost(string host)
        {
            if (String.IsNullOrEmpty(host))
            {
                var faultDetail = new SessionManagerFault { Type = SessionManagerFaultType.SessionEventDoesNotExist };

                throw new FaultException<SessionManagerFault>(faultDetail, "Cannot be empty.");
            }

            // Refreshes the host's timestamp without running maintenance or bumping the version,
            // so waiters in WaitForChange are not woken.
            lock (syncLock)
                eligibleHosts[host] = DateTime.UtcNow;
        }

        public string[] GetEligibleHosts()
        {
            // Can still return hosts past their window until the next expiry sweep in
            // RunMaintenance removes them.
            lock (syncLock)
                return eligibleHosts.Keys.ToArray();
        }

        /// <summary>
        /// Long-poll entry: a caller passes the last version it saw and blocks only if that is
        /// still current and the timeout is positive, waking on IncrementVersion, Dispose or the
        /// timeout; the current version is returned in every case.
        /// </summary>
        public long WaitForChange(long version, long milliseconds)
        {
            lock (syncLock)
            {
                if (milliseconds > 0 && version == this.version)
                    Monitor.Wait(syncLock, (int)Math.Min(milliseconds, int.MaxValue));

                return this.version;
            }
        }

        private Tuple<SessionGroupSummary, SessionSummary[]> GetSessionGroupInfo(string sessionGroupName, Dictionary<string, string> variables)
        {
            var sessionGroupInfo = default(Tuple<SessionGroupSummary, SessionSummary[]>);

            // The plain group-name key is tried first because it serves groups whose filters use
            // no variables, regardless of the variables passed.
            if (!sessionGroupInfoCache.TryGetValue(sessionGroupName, out sessionGroupInfo))
            {
                // Null variables hash to 0; otherwise keys and values are combined in the
                // dictionary's enumeration order.
                var variablesHashCode = variables == null ? 0 : Extensions.GetCombinedHashCode(0, variables.SelectMany(kvp => new object[] { kvp.Key, kvp.Value }));

                if (!sessionGroupInfoCache.TryGetValue(Tuple.Create(sessionGroupName, variablesHashCode), out sessionGroupInfo))
                {
                    var sessionGroup = sessionGroups.FirstOrDefault(sg => sg.Name == sessionGroupName);

                    // An unknown name throws SessionGroupNotFound, so the filters below are only
                    // built for an existing group.
                    if (sessionGroup == null)
                        ThrowSessionGroupNotFound(sessionGroupName);

                    var includesVariables = false;

                    var tagFilter = GetRegex(sessionGroup.TagFilter, variables, ref includesVariables);
                    var hostFilter = GetRegex(sessionGroup.HostFilter, variables, ref includesVariables);
                    var notesFilter = GetRegex(sessionGroup.NotesFilter, variables, ref includesVariables);

                    // A session is included when its invitation type is enabled for the group and
                    // it passes every filter present; a null Tag, Host or Notes is matched as an
                    // empty string.
                    var sessionSummaries = sessionInfos.Select(si => si.Item2)
                        .Where(ss => (ss.InvitationType == InvitationType.ListedInvitation && sessionGroup.IncludeListedInvitations ||
                                      ss.InvitationType == InvitationType.CodeInvitation && sessionGroup.IncludeCodeInvitations ||
                                      ss.InvitationType == InvitationType.EmailInvitation && sessionGroup.IncludeEmailInvitations ||
                                      ss.InvitationType == InvitationType.SelfInvitation && sessionGroup.IncludeSelfInvitations) &&
                                     (tagFilter == null || tagFilter.IsMatch(ss.Tag ?? String.Empty)) && 
                                     (hostFilter == null || hostFilter.IsMatch(ss.Host ?? String.Empty)) && 
                                     (notesFilter == null || notesFilter.IsMatch(ss.Notes ?? String.Empty))).ToArray();

                    var sessionGroupSummary = new SessionGroupSummary {Name = sessionGroup.Name, SessionType = sessionGroup.SessionType, IncludeSelfInvitations = sessionGroup.IncludeSelfInvitations, SessionCount = sessionSummaries.Length};

                    // Results depend on the variables only when some filter contained '$', and
                    // only then is the variable hash made part of the cache key.
                    var cacheKey = includesVariables ? (object)Tuple.Create(sessionGroupName, variablesHashCode) : sessionGroupName;

                    sessionGroupInfo = Tuple.Create(sessionGroupSummary, sessionSummaries);

                    sessionGroupInfoCache[cacheKey] = sessionGroupInfo;
                }
            }

            return sessionGroupInfo;
        }

        /// <summary>
        /// Turns a wildcard filter into an anchored, case-insensitive regex; an empty filter or "*"
        /// returns null, which the caller treats as match-all.
        /// </summary>
        private Regex GetRegex(string filter, Dictionary<string, string> variables, ref bool includesVariables)
        {
            if (String.IsNullOrEmpty(filter) || filter == "*")
                return null;

            // The '$' check runs on the filter before substitution, so includesVariables reports
            // whether the group depends on variables even when none were supplied.
            includesVariables |= filter.Contains('$');

            if (variables != null)
            {
                // Each "$Key" is replaced by its value; a filter that becomes empty after
                // substitution returns null and matches everything.
                foreach (var kvp in variables)
                    filter = filter.Replace('$' + kvp.Key, kvp.Value);
            }

            if (String.IsNullOrEmpty(filter))
                return null;

            // Escaping first keeps other regex characters literal, then "*" becomes ".*" and "?"
            // becomes "."; for example "Lab-?*" becomes "^Lab-..*$", which matches "Lab-7" but not
            // "Lab-".
            var escapedFilter = '^' + Regex.Escape(filter).Replace("\\*", ".*").Replace("\\?", ".") + '$';

            return new Regex(escapedFilter, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>
        /// Sessions are keyed by SessionID and ordered by ComparerImpl, which is why CreateSession
        /// re-sorts after changing a tag in place.
        /// </summary>
        private class SessionInfoCollection : KeyedCollectionEx<Guid, Tuple<Session, SessionSummary>>
        {
            public SessionInfoCollection()
                : base(new ComparerImpl())
            {
            }

            protected override Guid GetKeyForItem(Tuple<Session, SessionSummary> item)
            {
                return item.Item1.SessionID;
            }

            private class ComparerImpl : IComparer<Tuple<Session, SessionSummary>>
            {
                /// <summary>
                /// Orders by Tag with the default string comparer, where a null tag sorts first,
                /// and breaks ties by SessionID so equal tags still get a stable order.
                /// </summary>
                public int Compare(Tuple<Session, SessionSummary> x, Tuple<Session, SessionSummary> y)
                {
                    var compare = Comparer<string>.Default.Compare(x.Item1.Tag, y.Item1.Tag);

                    return compare != 0 ? compare : Comparer<Guid>.Default.Compare(x.Item1.SessionID, y.Item1.SessionID);
                }
            }
        }
    }
}
