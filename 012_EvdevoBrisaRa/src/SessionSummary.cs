using System;
using System.Runtime.Serialization;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Compact view of a session for the server; every value here is rebuilt from the session's
    /// event list by RefreshFromSession.
    /// </summary>
    [DataContract]
    public class SessionSummary : SessionBase
    {
        TimeSpan previousConnectedDuration;
        [DataMember]
        public TimeSpan PreviousConnectedDuration
        {
            get
            {
                return previousConnectedDuration;
            }
            set
            {
                previousConnectedDuration = value;
            }
        }
        DateTime lastConnectedEventTime;
        [DataMember]
        public DateTime LastConnectedEventTime
        {
            get
            {
                return lastConnectedEventTime;
            }
            set
            {
                lastConnectedEventTime = value;
            }
        }
        int hostConnectedCount;
        [DataMember]
        public int HostConnectedCount
        {
            get
            {
                return hostConnectedCount;
            }
            set
            {
                hostConnectedCount = value;
            }
        }
        int guestConnectedCount;
        [DataMember]
        public int GuestConnectedCount
        {
            get
            {
                return guestConnectedCount;
            }
            set
            {
                guestConnectedCount = value;
            }
        }
        SessionEvent mostRelevantHostEvent;
        [DataMember]
        public SessionEvent MostRelevantHostEvent
        {
            get
            {
                return mostRelevantHostEvent;
            }
            set
            {
                mostRelevantHostEvent = value;
            }
        }
        SessionEvent mostRelevantGuestEvent;
        [DataMember]
        public SessionEvent MostRelevantGuestEvent
        {
            get
            {
                return mostRelevantGuestEvent;
            }
            set
            {
                mostRelevantGuestEvent = value;
            }
        }
        SessionEventType mostRelevantHostEventType;
        [DataMember]
        public SessionEventType MostRelevantHostEventType
        {
            get
            {
                return mostRelevantHostEventType;
            }
            set
            {
                mostRelevantHostEventType = value;
            }
        }
        SessionEventType mostRelevantGuestEventType;
        [DataMember]
        public SessionEventType MostRelevantGuestEventType
        {
            get
            {
                return mostRelevantGuestEventType;
            }
            set
            {
                mostRelevantGuestEventType = value;
            }
        }
        SessionEvent queuedEvent;
        [DataMember]
        public SessionEvent QueuedEvent
        {
            get
            {
                return queuedEvent;
            }
            set
            {
                queuedEvent = value;
            }
        }
        string notes;
        [DataMember]
        public string Notes
        {
            get
            {
                return notes;
            }
            set
            {
                notes = value;
            }
        }

        /// <summary>
        /// Replays the session's events in list order; event order decides every "most relevant"
        /// choice and the connected-time total. Throws on a null session.
        /// </summary>
        public void RefreshFromSession(Session session)
        {
            session.AssertArgumentNonNull();

            SessionID = session.SessionID;

            InvitationType = session.InvitationType;
            Tag = session.Tag;
            Host = session.Host;
            EncryptionKey = session.EncryptionKey;

            // Reset first so a summary object can be refreshed again from a newer session without
            // carrying over old counts or durations.
            HostConnectedCount = GuestConnectedCount = 0;
            LastConnectedEventTime = new DateTime();
            PreviousConnectedDuration = new TimeSpan();

            // Indices stay -1 when no matching event exists; -1 loses every later "greater than"
            // comparison, so absent events are never chosen.
            var mostRelevantHostEventIndex = -1;
            var mostRelevantHostDisconnectionEventIndex = -1;
            var mostRelevantGuestEventIndex = -1;
            var mostRelevantGuestDisconnectionEventIndex = -1;

            var mostRelevantEndSessionEventIndex = -1;
            var mostRelevantInitiatedReinstallEventIndex = -1;
            var mostRelevantInitiatedUninstallEventIndex = -1;
            var mostRelevantLicenseInvalidatedEventIndex = -1;
            var mostRelevantQueuedReinstallEventIndex = -1;
            var mostRelevantQueuedUninstallEventIndex = -1;

            for (var eventIndex = 0; eventIndex < session.Events.Count; eventIndex++)
            {
                var sessionEvent = session.Events[eventIndex];
                if (sessionEvent.ProcessType == ProcessType.Host)
                {
                    // Updated for every host event of any type, so this ends as the index of the
                    // host's last event, not just its last disconnection.
                    mostRelevantHostDisconnectionEventIndex = eventIndex;

                    if (sessionEvent.EventType == SessionEventType.Connected)
                    {
                        mostRelevantHostEventIndex = eventIndex;
                        HostConnectedCount++;
                    }
                    else if (sessionEvent.EventType == SessionEventType.Disconnected)
                    {
                        // Counts are not clamped; a Disconnected with no matching Connected drives
                        // the count to zero or below, which every later test treats as not
                        // connected.
                        HostConnectedCount--;
                    }
                    else if (sessionEvent.EventType == SessionEventType.EndedSession)
                    {
                        mostRelevantEndSessionEventIndex = eventIndex;
                    }
                    else if (sessionEvent.EventType == SessionEventType.LicenseInvalidated)
                    {
                        mostRelevantLicenseInvalidatedEventIndex = eventIndex;
                    }
                    else if (sessionEvent.EventType == SessionEventType.QueuedReinstall)
                    {
                        mostRelevantQueuedReinstallEventIndex = eventIndex;
                    }
                    else if (sessionEvent.EventType == SessionEventType.QueuedUninstall)
                    {
                        mostRelevantQueuedUninstallEventIndex = eventIndex;
                    }
                }
                else
                {
                    // Any event whose process type is not Host is counted on the guest side.
                    mostRelevantGuestDisconnectionEventIndex = eventIndex;

                    if (sessionEvent.EventType == SessionEventType.Connected)
                    {
                        mostRelevantGuestEventIndex = eventIndex;
                        GuestConnectedCount++;
                    }
                    else if (sessionEvent.EventType == SessionEventType.Disconnected)
                    {
                        GuestConnectedCount--;
                    }
                    else if (sessionEvent.EventType == SessionEventType.InitiatedReinstall)
                    {
                        mostRelevantInitiatedReinstallEventIndex = eventIndex;
                    }
                    else if (sessionEvent.EventType == SessionEventType.InitiatedUninstall)
                    {
                        mostRelevantInitiatedUninstallEventIndex = eventIndex;
                    }
                }

                // Starts a timing span only when this Connected makes both sides present at once
                // and no span is open. Example: host connects at 10:00, guest at 10:05, so the
                // span starts at 10:05.
                if ((sessionEvent.EventType == SessionEventType.Connected && LastConnectedEventTime == new DateTime() && HostConnectedCount > 0 && GuestConnectedCount > 0))
                    LastConnectedEventTime = sessionEvent.Time;
                else if ((sessionEvent.EventType == SessionEventType.Disconnected && LastConnectedEventTime != new DateTime() && (HostConnectedCount <= 0 || GuestConnectedCount <= 0)))
                {
                    PreviousConnectedDuration += sessionEvent.Time - LastConnectedEventTime;
                    LastConnectedEventTime = new DateTime();
                }
            }

            // A queued action is pending only if it came after the last matching guest-initiated
            // one; reinstall is checked before uninstall, so it wins when both are pending.
            if (mostRelevantQueuedReinstallEventIndex > mostRelevantInitiatedReinstallEventIndex)
                QueuedEvent = session.Events[mostRelevantQueuedReinstallEventIndex];
            else if (mostRelevantQueuedUninstallEventIndex > mostRelevantInitiatedUninstallEventIndex)
                QueuedEvent = session.Events[mostRelevantQueuedUninstallEventIndex];
            else
                QueuedEvent = null;

            var calculatedMostRelevantHostEventIndex = -1;

            // Priority for the host: live connection, then any end of session, then a license,
            // reinstall or uninstall event newer than the last connect, then the host's last event
            // of any kind.
            if (HostConnectedCount > 0)
                calculatedMostRelevantHostEventIndex = mostRelevantHostEventIndex;
            else if (mostRelevantEndSessionEventIndex != -1)
                calculatedMostRelevantHostEventIndex = mostRelevantEndSessionEventIndex;
            else if (mostRelevantLicenseInvalidatedEventIndex > mostRelevantHostEventIndex)
                calculatedMostRelevantHostEventIndex = mostRelevantLicenseInvalidatedEventIndex;
            else if (mostRelevantQueuedReinstallEventIndex > mostRelevantHostEventIndex)
                calculatedMostRelevantHostEventIndex = mostRelevantQueuedReinstallEventIndex;
            else if (mostRelevantQueuedUninstallEventIndex > mostRelevantHostEventIndex)
                calculatedMostRelevantHostEventIndex = mostRelevantQueuedUninstallEventIndex;
            else if (mostRelevantHostDisconnectionEventIndex != -1)
                calculatedMostRelevantHostEventIndex = mostRelevantHostDisconnectionEventIndex;

            MostRelevantHostEvent = calculatedMostRelevantHostEventIndex != -1 ? session.Events[calculatedMostRelevantHostEventIndex] : null;
            // Unknown stands for "no host events at all" alongside a null event.
            MostRelevantHostEventType = calculatedMostRelevantHostEventIndex != -1 ? MostRelevantHostEvent.EventType : SessionEventType.Unknown;

            var calculatedMostRelevantGuestEventIndex = -1;

            // Guest priority mirrors the host's, without end-session and license events, which are
            // tracked only for the host.
            if (GuestConnectedCount > 0)
                calculatedMostRelevantGuestEventIndex = mostRelevantGuestEventIndex;
            else if (mostRelevantInitiatedReinstallEventIndex > mostRelevantGuestEventIndex)
                calculatedMostRelevantGuestEventIndex = mostRelevantInitiatedReinstallEventIndex;
            else if (mostRelevantInitiatedUninstallEventIndex > mostRelevantGuestEventIndex)
                calculatedMostRelevantGuestEventIndex = mostRelevantInitiatedUninstallEventIndex;
            else if (mostRelevantGuestDisconnectionEventIndex != -1)
                calculatedMostRelevantGuestEventIndex = mostRelevantGuestDisconnectionEventIndex;

            MostRelevantGuestEvent = calculatedMostRelevantGuestEventIndex != -1 ? session.Events[calculatedMostRelevantGuestEventIndex] : null;
            MostRelevantGuestEventType = calculatedMostRelevantGuestEventIndex != -1 ? MostRelevantGuestEvent.EventType : SessionEventType.Unknown;

            Notes = session.GetNotesSummary();
        }
    }
}
