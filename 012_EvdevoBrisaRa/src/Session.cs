using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;
using System.Net;

namespace Evdevo.BrisaRa
{
  /// <summary>
  /// Represents a BrisaRa Session.
  /// </summary>
  [DataContract(Namespace = "Evdevo.BrisaRa", Name = "s")]
  public class Session : SessionBase, ICloneable
  {
    /// <summary>
    /// Gets or sets the type of this session.
    /// </summary>
    [DataMember(Name = "st")]
    public SessionType SessionType { get; set; }

    /// <summary>
    /// Gets or sets the name of this session.
    /// </summary>
    [DataMember(Name = "na")]
    public String Name { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this session is public.
    /// </summary>
    [DataMember(Name = "p")]
    public Boolean IsPublic { get; set; }

    /// <summary>
    /// Gets or sets this session's customer join code.
    /// </summary>
    [DataMember(Name = "c")]
    public String Code { get; set; }

    /// <summary>
    /// Gets or sets this session's legacy support encryption key (deprecated).
    /// </summary>
    [DataMember(Name = "k")]
    public byte[] LegacyEncryptionKey { get; set; }

    /// <summary>
    /// The number of custom properties available on each session.
    /// </summary>
    public const int CustomPropertyCount = 8;

    /// <summary>
    /// Gets or sets the custom property values of this session.
    /// </summary>
    [DataMember(Name = "cp")]
    public String[] CustomPropertyValues { get; set; }

    /// <summary>
    /// Gets or sets the guest information for this session.
    /// </summary>
    [DataMember(Name = "gi")]
    public SessionGuestInfo GuestInfo { get; set; }

    /// <summary>
    /// Gets or sets time of the last update to the guest info.
    /// </summary>
    [DataMember(Name = "gt")]
    public DateTime GuestInfoUpdateTime { get; set; }

    /// <summary>
    /// Gets or sets the type of the queued event.
    /// </summary>
    [DataMember(Name = "qt")]
    public SessionEventType QueuedEventType { get; set; }

    /// <summary>
    /// Gets or sets queued event host.
    /// </summary>
    [DataMember(Name = "qh")]
    public string QueuedEventHost { get; set; }

    /// <summary>
    /// Gets or sets queued event data.
    /// </summary>
    [DataMember(Name = "qd")]
    public string QueuedEventData { get; set; }

    /// <summary>
    /// Gets or sets the last event time.
    /// </summary>
    [DataMember(Name = "et")]
    public DateTime LastEventTime { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this session is marked as ended.
    /// </summary>
    [DataMember(Name = "en")]
    public Boolean IsEnded { get; set; }

    /// <summary>
    /// Gets or sets the text of the host's notes for this session.
    /// </summary>
    [DataMember(Name = "n")]
    public String Notes { get; set; }

    /// <summary>
    /// Gets or sets the known guest session address.
    /// </summary>
    [DataMember(Name = "gna"), XmlIgnore]
    public IPAddress GuestNetworkAddress { get; set; }

    /// <summary>
    /// Gets or sets the guest client version.
    /// </summary>
    [DataMember(Name = "gcv")]
    public Version GuestClientVersion { get; set; }

    /// <summary>
    /// Gets or sets the attributes of this session.
    /// </summary>
    [DataMember(Name = "a")]
    public SessionAttributes Attributes { get; set; }

    /// <summary>
    /// Gets or sets the active connections collection for this session.
    /// </summary>
    [DataMember(Name = "acs")]
    public SessionActiveConnection[] ActiveConnections { get; set; }

    /// <summary>
    /// Gets or sets the version number of this session's last alteration.
    /// </summary>
    [DataMember(Name = "lav")]
    public long LastAlteredVersion { get; set; }

    /// <summary>
    /// Gets or sets the events of this session, oldest first.
    /// </summary>
    [DataMember(Name = "es")]
    public List<SessionEvent> Events { get; set; }

    /// <summary>
    /// Returns whether any event of this session has the specified type.
    /// </summary>
    public bool HasEventType(SessionEventType eventType)
    {
      return this.Events.Exists(e => e.EventType == eventType);
    }

    /// <summary>
    /// Joins the data of the AddedNote events in order, as UpdateSessionWithEvent builds Notes: "a"
    /// then "b" gives "a; b".
    /// </summary>
    public String GetNotesSummary()
    {
      return String.Join("; ", this.Events.Where(e => e.EventType == SessionEventType.AddedNote).Select(e => e.Data).ToArray());
    }

    #region ICloneable Members

    /// <summary>
    /// Creates a new object that is a copy of the current instance.
    /// </summary>
    /// <returns>
    /// A new object that is a copy of this instance.
    /// </returns>
    public object Clone()
    {
      // MemberwiseClone copies field values only, so the clone shares the same arrays, GuestInfo
      // object, address and version instances with this session. Changing an element of
      // CustomPropertyValues or ActiveConnections on the copy also changes the original; assign a
      // new array instead.
      return this.MemberwiseClone();
    }

    #endregion

    /// <summary>
    /// Returns a <see cref="System.String"/> made of the ID and Name of this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String"/> made of the ID and Name of this instance.
    /// </returns>
    public override string ToString()
    {
      // A null Name is concatenated as an empty string, giving the ID followed by a trailing
      // hyphen.
      return this.SessionID + "-" + this.Name;
    }

    /// <summary>
    /// Given the specified session, calculates the machine-based session name.
    /// </summary>
    public static String CalculateMachineBasedName(Session session)
    {
      // A session without guest info yields an empty name rather than null, so callers can use the
      // result without a null check.
      if (session.GuestInfo == null)
        return String.Empty;

      // This can still be null if guest info exists but its defaults have not been populated.
      return session.GuestInfo.MachineName;
    }

    /// <summary>
    /// Populates the specified session's memory-only properties with defaults.
    /// </summary>
    public static void PopulateSessionMemoryDefaults(Session session)
    {
      // Each value is replaced only if null, through the Coalesce extension, so a value already
      // set is kept.
      session.GuestClientVersion = session.GuestClientVersion.Coalesce();
      session.GuestNetworkAddress = session.GuestNetworkAddress.Coalesce();
      session.Notes = session.Notes.Coalesce();

      // Active connections are always reset to an empty array, never kept from the incoming
      // session, so any connections present before this call are discarded.
      session.ActiveConnections = new SessionActiveConnection[0];
    }

    /// <summary>
    /// Populates the specified session's persistent properties with defaults.
    /// </summary>
    public static void PopulateSessionPersistentDefaults(Session session)
    {
      // Persistent text and key fields are coalesced so later code can rely on them being
      // non-null.
      session.Name = session.Name.Coalesce();
      session.Host = session.Host.Coalesce();
      session.Code = session.Code.Coalesce();
      session.LegacyEncryptionKey = session.LegacyEncryptionKey.Coalesce();

      // Guest info must exist before its own defaults are filled in; the call below would
      // otherwise fail on a null reference.
      if (session.GuestInfo == null)
        session.GuestInfo = new SessionGuestInfo();

      PopulateSessionGuestInfoDefaults(session.GuestInfo);

      // Null or empty input gets a fresh array of exactly CustomPropertyCount slots, all null
      // until the loop below.
      if (session.CustomPropertyValues == null || session.CustomPropertyValues.Length == 0)
        session.CustomPropertyValues = new String[Session.CustomPropertyCount];
      else if (session.CustomPropertyValues.Length != Session.CustomPropertyCount)
      {
        // An array of the wrong length is resized to CustomPropertyCount. Extra values are dropped
        // and missing slots stay null; for example 10 values keep the first 8, and 3 values fill
        // slots 0 to 2 and leave 5 to 7 empty.
        String[] customPropertyValueBuffer = new String[Session.CustomPropertyCount];

        // Copies at most CustomPropertyCount items so a longer source cannot overrun the buffer.
        Array.Copy(session.CustomPropertyValues, customPropertyValueBuffer, Math.Min(session.CustomPropertyValues.Length, Session.CustomPropertyCount));

        // When the length already matches, the original array is kept and modified in place by the
        // loop below.
        session.CustomPropertyValues = customPropertyValueBuffer;
      }

      // After resizing, the array always holds exactly CustomPropertyCount entries, so indexing
      // every slot is within bounds.
      for (var i = 0; i < Session.CustomPropertyCount; i++)
        session.CustomPropertyValues[i] = session.CustomPropertyValues[i].Coalesce();
    }

    /// <summary>
    /// Populates the specified session guest info's persistent properties with defaults.
    /// </summary>
    public static void PopulateSessionGuestInfoDefaults(SessionGuestInfo sessionGuestInfo)
    {
      // The session-level populate method calls this after creating a missing GuestInfo, so the
      // argument is expected to be non-null here.
      sessionGuestInfo.LoggedOnUserDomain = sessionGuestInfo.LoggedOnUserDomain.Coalesce();
      sessionGuestInfo.LoggedOnUserName = sessionGuestInfo.LoggedOnUserName.Coalesce();
      sessionGuestInfo.MachineName = sessionGuestInfo.MachineName.Coalesce();
      sessionGuestInfo.MachineDomain = sessionGuestInfo.MachineDomain.Coalesce();
      sessionGuestInfo.OperatingSystemName = sessionGuestInfo.OperatingSystemName.Coalesce();
      sessionGuestInfo.OperatingSystemVersion = sessionGuestInfo.OperatingSystemVersion.Coalesce();
      sessionGuestInfo.ProcessorName = sessionGuestInfo.ProcessorName.Coalesce();
      sessionGuestInfo.WakeToken = sessionGuestInfo.WakeToken.Coalesce();
      sessionGuestInfo.ScreenshotContentHash = sessionGuestInfo.ScreenshotContentHash.Coalesce();
      sessionGuestInfo.ScreenshotContentType = sessionGuestInfo.ScreenshotContentType.Coalesce();
    }

    /// <summary>
    /// Populates the specified connection's persistent properties with defaults.
    /// </summary>
    public static void PopulateSessionConnectionDefaults(SessionConnection sessionConnection)
    {
      // Only reference-typed fields are coalesced; the ID, process type, client type and
      // attributes are value types and already have defaults.
      sessionConnection.ClientVersion = sessionConnection.ClientVersion.Coalesce();
      sessionConnection.NetworkAddress = sessionConnection.NetworkAddress.Coalesce();
      sessionConnection.ParticipantName = sessionConnection.ParticipantName.Coalesce();
    }

    /// <summary>
    /// Updates the specified session with an event.
    /// </summary>
    public static void UpdateSessionWithEvent(Session session, SessionEvent sessionEvent)
    {
      // Uses the default ProcessType value when the caller has none to give; the processType
      // argument is not read by the overload below.
      UpdateSessionWithEvent(session, sessionEvent, default(ProcessType));
    }

    /// <summary>
    /// Updates the specified session with an event.
    /// </summary>
    public static void UpdateSessionWithEvent(Session session, SessionEvent sessionEvent, ProcessType processType)
    {
      // The last event time is set before the switch, so it moves forward for every event,
      // including types the switch ignores.
      session.LastEventTime = sessionEvent.Time;

      switch (sessionEvent.EventType)
      {
        // A queued event replaces any event already queued; only one queued event, its host and
        // its data are held on the session at a time.
        case SessionEventType.QueuedReinstall:
        case SessionEventType.QueuedUninstall:
        case SessionEventType.QueuedInvalidateLicense:
        case SessionEventType.QueuedWake:
        case SessionEventType.QueuedCommand:
        case SessionEventType.QueuedMessage:
        case SessionEventType.QueuedGuestInfoUpdate:
          {
            session.QueuedEventType = sessionEvent.EventType;
            session.QueuedEventHost = sessionEvent.Host;
            session.QueuedEventData = sessionEvent.Data;
            return;
          }
        // Any processed event clears the queue, whichever type was queued, and leaves empty
        // strings rather than nulls.
        case SessionEventType.ProcessedReinstall:
        case SessionEventType.ProcessedUninstall:
        case SessionEventType.ProcessedInvalidateLicense:
        case SessionEventType.ProcessedWake:
        case SessionEventType.ProcessedCommand:
        case SessionEventType.ProcessedMessage:
        case SessionEventType.ProcessedGuestInfoUpdate:
          {
            session.QueuedEventType = SessionEventType.None;
            session.QueuedEventHost = String.Empty;
            session.QueuedEventData = String.Empty;
            return;
          }
        // Ending is one-way here; no event type in this method sets IsEnded back to false.
        case SessionEventType.EndedSession:
          {
            session.IsEnded = true;
            return;
          }
        // Notes accumulate: the first note is stored as-is, later ones are appended after a
        // semicolon separator. For example "a" then "b" gives "a; b".
        case SessionEventType.AddedNote:
          {
            // Null and empty notes are treated the same, so no leading separator is written.
            if (String.IsNullOrEmpty(session.Notes))
              session.Notes = sessionEvent.Data;
            else
              session.Notes += "; " + sessionEvent.Data;
            return;
          }
      }
    }
  }

  /// <summary>
  /// Represents guest information collected about a BrisaRa Guest.
  /// </summary>
  [DataContract(Namespace = "Evdevo.BrisaRa", Name = "sgi")]
  public class SessionGuestInfo
  {
    /// <summary>
    /// Gets or sets the logged on user's Windows domain.
    /// </summary>
    [DataMember(Name = "d")]
    public String LoggedOnUserDomain { get; set; }

    /// <summary>
    /// Gets or sets the logged on user's Windows user name.
    /// </summary>
    [DataMember(Name = "u")]
    public String LoggedOnUserName { get; set; }

    /// <summary>
    /// Gets or sets the time of the guest's last activity.
    /// </summary>
    [DataMember(Name = "la")]
    public DateTime LastActivityTime { get; set; }

    /// <summary>
    /// Gets or sets the machine name of the guest computer.
    /// </summary>
    [DataMember(Name = "mn")]
    public String MachineName { get; set; }

    /// <summary>
    /// Gets or sets the domain of the guest computer.
    /// </summary>
    [DataMember(Name = "md")]
    public String MachineDomain { get; set; }

    /// <summary>
    /// Gets or sets the name of the guest's operating system.
    /// </summary>
    [DataMember(Name = "os")]
    public String OperatingSystemName { get; set; }

    /// <summary>
    /// Gets or sets the version of the guest's operating system.
    /// </summary>
    [DataMember(Name = "ov")]
    public Version OperatingSystemVersion { get; set; }

    /// <summary>
    /// Gets or sets the processor name of the machine.
    /// </summary>
    [DataMember(Name = "pn")]
    public String ProcessorName { get; set; }

    /// <summary>
    /// Gets or sets the processor virtual count of the machine.
    /// </summary>
    [DataMember(Name = "pc")]
    public Int32 ProcessorVirtualCount { get; set; }

    /// <summary>
    /// Gets or sets the system total physical memory available for the machine.
    /// </summary>
    [DataMember(Name = "mt")]
    public long SystemMemoryTotalMegabytes { get; set; }

    /// <summary>
    /// Gets or sets the system instantaneous physical memory available for the machine.
    /// </summary>
    [DataMember(Name = "mv")]
    public long SystemMemoryAvailableMegabytes { get; set; }

    /// <summary>
    /// Gets or sets the attributes of this guest info.
    /// </summary>
    [DataMember(Name = "a")]
    public GuestInfoAttributes Attributes { get; set; }

    /// <summary>
    /// Gets or sets the wake token of the guest.
    /// </summary>
    [DataMember(Name = "wt")]
    public byte[] WakeToken { get; set; }

    /// <summary>
    /// Gets or sets the hash of the current guest screenshot content.
    /// </summary>
    [DataMember(Name = "sh")]
    public byte[] ScreenshotContentHash { get; set; }

    /// <summary>
    /// Gets or sets the content type of the guest screenshot.
    /// </summary>
    [DataMember(Name = "st")]
    public String ScreenshotContentType { get; set; }
  }

  /// <summary>
  /// A Connection represents an active or historical connection of a client to a BrisaRa Session.  Each connection includes the host or guest that connected, the client program type, and client network address.
  /// </summary>
  [DataContract(Namespace = "Evdevo.BrisaRa", Name = "sc")]
  public class SessionConnection
  {
    /// <summary>
    /// Gets or sets the ID of this connection.
    /// </summary>
    [DataMember(Name = "id")]
    public Guid ConnectionID { get; set; }

    /// <summary>
    /// Gets or sets the type of this connection.
    /// </summary>
    [DataMember(Name = "pt")]
    public ProcessType ProcessType { get; set; }

    /// <summary>
    /// Gets or sets the name of the connected participant.
    /// </summary>
    [DataMember(Name = "n")]
    public String ParticipantName { get; set; }

    /// <summary>
    /// Gets or sets the type of this connection's client.
    /// </summary>
    [DataMember(Name = "ct")]
    public ClientType ClientType { get; set; }

    /// <summary>
    /// Gets or sets the version of this connection's client.
    /// </summary>
    [DataMember(Name = "cv")]
    public Version ClientVersion { get; set; }

    /// <summary>
    /// Gets or sets the attributes of this connection.
    /// </summary>
    [DataMember(Name = "a")]
    public long Attributes { get; set; }

    /// <summary>
    /// Gets or sets the known network address of this connection's client.
    /// </summary>
    [DataMember(Name = "ip"), XmlIgnore]
    public IPAddress NetworkAddress { get; set; }

    /// <summary>
    /// Returns a <see cref="System.String"/> that represents the Session Connection's ID, Type, and Participant Name.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String"/> that represents the Session Connection's ID, Type, and Participant Name.
    /// </returns>
    public override string ToString()
    {
      // A null ParticipantName leaves the string ending in a hyphen.
      return this.ConnectionID + "-" + this.ProcessType + "-" + this.ParticipantName;
    }
  }

  /// <summary>
  /// Represents an active connection to a BrisaRa Session.  This includes the time the connection was established.
  /// </summary>
  [DataContract(Namespace = "Evdevo.BrisaRa", Name = "sac")]
  public class SessionActiveConnection : SessionConnection
  {
    /// <summary>
    /// Gets or sets the time of this connection was first established.
    /// </summary>
    [DataMember(Name = "nt")]
    public DateTime ConnectedTime { get; set; }
  }

  /// <summary>
  /// SessionDetails object provides all of the data for a given session's details, including the session record, guest screenshot, all related in-memory events, and all active connections with their associated events.
  /// </summary>
  [DataContract(Namespace = "Evdevo.BrisaRa", Name = "sd")]
  public class SessionDetails
  {
    /// <summary>
    /// Gets or sets the session record.
    /// </summary>
    [DataMember(Name = "sc")]
    public Session Session { get; set; }

    /// <summary>
    /// Gets or sets the guest screenshot content.
    /// </summary>
    [DataMember(Name = "gs")]
    public byte[] GuestScreenshotContent { get; set; }

    /// <summary>
    /// Gets or sets the Session's in-memory events.
    /// </summary>
    [DataMember(Name = "es")]
    public SessionEvent[] Events { get; set; }

    /// <summary>
    /// Gets or sets the Session's active connections.
    /// </summary>
    [DataMember(Name = "scd")]
    public SessionConnectionDetails[] Connections { get; set; }
  }

  /// <summary>
  /// SessionConnectionDetails object provides details about a connection for a session.
  /// </summary>
  [DataContract(Namespace = "Evdevo.BrisaRa", Name = "scd")]
  public class SessionConnectionDetails
  {
    /// <summary>
    /// Gets or sets the session connection record.
    /// </summary>
    [DataMember(Name = "sc")]
    public SessionConnection Connection { get; set; }

    /// <summary>
    /// Gets or sets the session connection's in-memory events.
    /// </summary>
    [DataMember(Name = "es")]
    public IList<SessionEvent> Events { get; set; }
  }

  /// <summary>
  /// Represents a BrisaRa Event.  An Event describes a single occurrence of some event type in the system.
  /// </summary>
  [DataContract(Namespace = "Evdevo.BrisaRa", Name = "sev")]
  public class SessionEvent
  {
    /// <summary>
    /// Gets or sets the ID of this event.
    /// </summary>
    [DataMember(Name = "id")]
    public Guid EventID { get; set; }

    /// <summary>
    /// Gets or sets the type of this event.
    /// </summary>
    [DataMember(Name = "et")]
    public SessionEventType EventType { get; set; }

    /// <summary>
    /// Gets or sets the time stamp of this event.
    /// </summary>
    [DataMember(Name = "t")]
    public DateTime Time { get; set; }

    /// <summary>
    /// Gets or sets the host who created this event.
    /// </summary>
    [DataMember(Name = "h")]
    public String Host { get; set; }

    /// <summary>
    /// Gets or sets the data available for an event.
    /// </summary>
    [DataMember(Name = "d")]
    public String Data { get; set; }

    /// <summary>
    /// Gets or sets the type of the process that caused this event.
    /// </summary>
    [DataMember(Name = "pt")]
    public ProcessType ProcessType { get; set; }

    /// <summary>
    /// Events are equal when all their values are; a copy received over the service channel
    /// matches the original.
    /// </summary>
    public override bool Equals(object obj)
    {
      var other = obj as SessionEvent;

      return other != null && other.EventID == this.EventID && other.EventType == this.EventType && other.Time == this.Time &&
        other.Host == this.Host && other.Data == this.Data && other.ProcessType == this.ProcessType;
    }

    public override int GetHashCode()
    {
      return Extensions.GetCombinedHashCode(0, this.EventID, this.EventType, this.Time, this.Host, this.Data, this.ProcessType);
    }
  }

  /// <summary>
  /// Defines the base class for Session Audit Entries.
  /// </summary>
  [KnownType(typeof(SessionCaptureAuditEntry)), KnownType(typeof(SessionConnectionEventAuditEntry)), KnownType(typeof(SessionEventAuditEntry))]
  [DataContract(Namespace = "Evdevo.BrisaRa", Name = "sae")]
  public abstract class SessionAuditEntry
  {
    /// <summary>
    /// Gets or sets the entry ID.
    /// </summary>
    [XmlAttribute, DataMember(Name = "eid")]
    public Guid EntryID { get; set; }

    /// <summary>
    /// Gets or sets the session ID.
    /// </summary>
    [XmlAttribute, DataMember(Name = "sid")]
    public Guid SessionID { get; set; }

    /// <summary>
    /// Gets or sets the name of the session, where available.
    /// </summary>
    [XmlAttribute, DataMember(Name = "st")]
    public String SessionName { get; set; }

    /// <summary>
    /// Gets or sets the time of the event.
    /// </summary>
    [XmlAttribute, DataMember(Name = "t")]
    public DateTime Time { get; set; }
  }

  /// <summary>
  /// Defines a SessionCaptureAuditEntry.
  /// </summary>
  [DataContract(Namespace = "Evdevo.BrisaRa", Name = "scae")]
  public class SessionCaptureAuditEntry : SessionAuditEntry
  {
    /// <summary>
    /// Gets or sets the desktop size of the event.
    /// </summary>
    [XmlAttribute, DataMember(Name = "ds")]
    public CoreSize DesktopSize { get; set; }

    /// <summary>
    /// Gets or sets the end time of the event.
    /// </summary>
    [XmlAttribute]
    [DataMember(Name = "et")]
    public DateTime EndTime { get; set; }

    /// <summary>
    /// Gets or sets the content length of the event.
    /// </summary>
    [XmlAttribute, DataMember(Name = "cl")]
    public long ContentLength { get; set; }
  }

  /// <summary>
  /// Defines a SessionEventAuditEntry.
  /// </summary>
  [DataContract(Namespace = "Evdevo.BrisaRa", Name = "seae")]
  public class SessionEventAuditEntry : SessionAuditEntry
  {
    /// <summary>
    /// Gets or sets the type of this event.
    /// </summary>
    [DataMember(Name = "et")]
    public SessionEventType EventType { get; set; }

    /// <summary>
    /// Gets or sets the host associated with this event.
    /// </summary>
    [DataMember(Name = "h")]
    public String Host { get; set; }

    /// <summary>
    /// Gets or sets the data associated with this event.
    /// </summary>
    [DataMember(Name = "d")]
    public String Data { get; set; }
  }

  /// <summary>
  /// Defines a SessionConnectionEventAuditEntry.
  /// </summary>
  [DataContract(Namespace = "Evdevo.BrisaRa", Name = "sceae")]
  public class SessionConnectionEventAuditEntry : SessionAuditEntry
  {
    /// <summary>
    /// Gets or sets the connection ID associated with this event.
    /// </summary>
    [DataMember(Name = "cid")]
    public Guid ConnectionID { get; set; }

    /// <summary>
    /// Gets or sets the type of this event.
    /// </summary>
    [DataMember(Name = "et")]
    public SessionEventType EventType { get; set; }

    /// <summary>
    /// Gets or sets the data associated with this event.
    /// </summary>
    [DataMember(Name = "d")]
    public String Data { get; set; }

    /// <summary>
    /// Gets or sets the type of the process.
    /// </summary>
    [DataMember(Name = "pt")]
    public ProcessType ProcessType { get; set; }

    /// <summary>
    /// Gets or sets the name of the participant.
    /// </summary>
    [DataMember(Name = "n")]
    public String ParticipantName { get; set; }

    /// <summary>
    /// Gets or sets the network address of the participant.
    /// </summary>
    [DataMember(Name = "ip")]
    public IPAddress NetworkAddress { get; set; }
  }
}
