using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml.Serialization;

namespace Evdevo.BrisaRa
{
  /// <summary>
  /// Represents a custom fault class for the ISessionManager service.  Specifies the fault type and the related session ID.
  /// </summary>
  [DataContract]
  public class SessionManagerFault
  {
    /// <summary>
    /// Gets or sets the type of this fault.
    /// </summary>
    [DataMember, XmlAttribute]
    public SessionManagerFaultType Type { get; set; }

    /// <summary>
    /// Gets or sets the ID of the session related to this fault, where available.
    /// </summary>
    [XmlAttribute, DataMember]
    public Guid SessionID { get; set; }

    /// <summary>
    /// Builds a faulted SessionManagerFault exception using specified type, message, and session id.
    /// </summary>
    public static FaultException<SessionManagerFault> CreateException(SessionManagerFaultType faultType, String message = null, Guid sessionID = default(Guid))
    {
      // An omitted session ID is sent as Guid.Empty, which marks a fault not tied to a particular
      // session.
      SessionManagerFault tm = new SessionManagerFault()
      {
        Type = faultType,
        SessionID = sessionID
      };

      // The fault detail object travels with the exception, so service clients can catch it by
      // detail type and read Type and SessionID.
      return new FaultException<SessionManagerFault>(tm, message);
    }
  }
}
