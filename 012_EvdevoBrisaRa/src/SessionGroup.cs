/*
 * Defines the serializable shapes of session groups. A shared base carries name, session type and
 * a self-invitation flag, a summary adds a session count and two version stamps, and the full
 * group adds a filter, invitation-kind flags and wildcard filters. The short DataContract names
 * keep the serialized form compact, and changing any of them breaks reading data written with the
 * old names.
 */
using Evdevo.BrisaRa;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Evdevo.BrisaRa
{
  [DataContract(Namespace = "Evdevo.BrisaRa", Name = "sgb")]
  public abstract class SessionGroupBase
  {
    [DataMember(Name = "n"), XmlAttribute]
    public string Name { get; set; }
    [DataMember(Name = "st"), XmlAttribute]
    public SessionType SessionType { get; set; }
    [DataMember(Name = "isi"), XmlAttribute]
    public bool IncludeSelfInvitations { get; set; }
  }

  [DataContract(Namespace = "Evdevo.BrisaRa", Name = "sgs")]
  public class SessionGroupSummary : SessionGroupBase
  {
    /// <summary>
    /// The count and the two versions have the same shape as the values that QueryCacheSessionCount
    /// returns.
    /// </summary>
    [DataMember(Name = "sc")]
    public int SessionCount { get; set; }
    [DataMember(Name = "tv")]
    public long LastSetAlteredVersion { get; set; }
    [DataMember(Name = "sv")]
    public long LastSessionAlteredVersion { get; set; }
  }

  [DataContract(Namespace = "Evdevo.BrisaRa", Name = "sg")]
  public class SessionGroup : SessionGroupBase
  {
    [DataMember(Name = "is"), XmlAttribute]
    public bool IsSystem { get; set; }
    [DataMember(Name = "sf"), XmlAttribute]
    public string SessionFilter { get; set; }
    [DataMember(Name = "ili"), XmlAttribute]
    public bool IncludeListedInvitations { get; set; }
    [DataMember(Name = "ici"), XmlAttribute]
    public bool IncludeCodeInvitations { get; set; }
    [DataMember(Name = "iei"), XmlAttribute]
    public bool IncludeEmailInvitations { get; set; }
    /// <summary>
    /// The tag, host and notes filters are wildcard patterns (* and ?), matched without case; '$'
    /// names are replaced by the caller's variables first.
    /// </summary>
    [DataMember(Name = "tf"), XmlAttribute]
    public string TagFilter { get; set; }
    [DataMember(Name = "hf"), XmlAttribute]
    public string HostFilter { get; set; }
    [DataMember(Name = "nf"), XmlAttribute]
    public string NotesFilter { get; set; }
  }

  /// <summary>
  /// XmlRoot gives the element name used when the whole list is serialized with XmlSerializer.
  /// </summary>
  [XmlRoot("SessionGroups")]
  public class SessionGroupCollection : List<SessionGroup>
  {
  }
}
