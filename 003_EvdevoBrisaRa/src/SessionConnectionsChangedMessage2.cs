/*
 * System message 67 carries the current connection ID and a list of connection entries that
 * compare by value over all four of their fields.
 */
namespace Evdevo.BrisaRa
{
    [Message(67)]
    public class SessionConnectionsChangedMessage2 : SystemMessage
    {
        public int CurrentConnectionID { get; set; }
        [MaxSize(1024)]
        public SessionConnectionInfo2[] Connections { get; set; }
    }

    public class SessionConnectionInfo2
    {
        public int ConnectionID { get; set; }
        public ProcessType ProcessType { get; set; }
        [MaxSize(1024)]
        public string Name { get; set; }
        public SessionConnectionAttributes Attributes { get; set; }

        public override int GetHashCode()
        {
            // Hashes the same four fields Equals compares, so equal entries hash alike.
            return Extensions.GetCombinedHashCode(0, this.ConnectionID, this.ProcessType, this.Name, this.Attributes);
        }

        public override bool Equals(object obj)
        {
            // A null or other-typed argument yields null here, making Equals return false.
            SessionConnectionInfo2 that = obj as SessionConnectionInfo2;

            return that != null && that.ConnectionID == this.ConnectionID && that.ProcessType == this.ProcessType && that.Name == this.Name && that.Attributes == this.Attributes;
        }
    }
}
