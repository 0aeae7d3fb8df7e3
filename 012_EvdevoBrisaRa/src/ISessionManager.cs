using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// The WCF contract of SessionManager, as the relay and the web server call it. Overloads get
    /// their own operation names, as WCF needs one name per operation.
    /// </summary>
    [ServiceContract(Namespace = ServerConstants.ServiceNamespace)]
    public interface ISessionManager
    {
        [OperationContract, FaultContract(typeof(SessionManagerFault))]
        Session CreateSession(InvitationType invitationType, string tag, string host);

        [OperationContract(Name = "CreateSessionWithID"), FaultContract(typeof(SessionManagerFault))]
        Session CreateSession(Guid sessionID, string tag);

        [OperationContract(Name = "CreateSessionWithKey"), FaultContract(typeof(SessionManagerFault))]
        Session CreateSession(Guid sessionID, byte[] encryptionKey, string tag, string host);

        [OperationContract, FaultContract(typeof(SessionManagerFault))]
        void TransferSession(Guid sessionID, string toHost);

        [OperationContract]
        Session[] GetSessions();

        [OperationContract]
        SessionSummary[] GetSessionSummaries();

        [OperationContract(Name = "GetSessionSummariesOfInvitationType")]
        SessionSummary[] GetSessionSummaries(InvitationType invitationType);

        [OperationContract(Name = "GetSessionSummariesOfGroup"), FaultContract(typeof(SessionManagerFault))]
        SessionSummary[] GetSessionSummaries(string sessionGroupName, Dictionary<string, string> variables, string additionalFilter);

        [OperationContract]
        Guid? GetSessionID(InvitationType invitationType, string tag);

        [OperationContract]
        Session GetSession(Guid sessionID);

        [OperationContract]
        SessionSummary GetSessionSummary(Guid sessionID);

        [OperationContract(Name = "GetSessionSummaryOfTag")]
        SessionSummary GetSessionSummary(InvitationType invitationType, string tag);

        [OperationContract]
        bool DoSessionsExist(InvitationType invitationType);

        [OperationContract]
        bool DoesSessionExist(Guid sessionID);

        [OperationContract, FaultContract(typeof(SessionManagerFault))]
        void AddSessionEvent(Guid sessionID, ProcessType processType, SessionEventType eventType, string data);

        [OperationContract, FaultContract(typeof(SessionManagerFault))]
        void RemoveSessionEvent(Guid sessionID, SessionEvent sessionEvent);

        [OperationContract, FaultContract(typeof(SessionManagerFault))]
        SessionGroupSummary[] GetSessionGroupSummaries(Dictionary<string, string> variables);

        [OperationContract]
        SessionGroup[] GetSessionGroups();

        [OperationContract, FaultContract(typeof(SessionManagerFault))]
        void SaveSessionGroups(SessionGroup[] sessionGroups);

        [OperationContract, FaultContract(typeof(SessionManagerFault))]
        void EnsureEligibleHost(string host);

        [OperationContract]
        string[] GetEligibleHosts();

        [OperationContract]
        long WaitForChange(long version, long milliseconds);
    }
}
