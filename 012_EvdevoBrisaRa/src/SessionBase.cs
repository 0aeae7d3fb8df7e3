using System;
using System.Runtime.Serialization;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// What a session and its summary share: the ID, how it was offered, its tag, its host and its
    /// encryption key.
    /// </summary>
    [DataContract(Namespace = "Evdevo.BrisaRa", Name = "sb")]
    public abstract class SessionBase
    {
        [DataMember(Name = "id")]
        public Guid SessionID { get; set; }

        [DataMember(Name = "it")]
        public InvitationType InvitationType { get; set; }

        [DataMember(Name = "tg")]
        public string Tag { get; set; }

        [DataMember(Name = "h")]
        public string Host { get; set; }

        [DataMember(Name = "ek")]
        public byte[] EncryptionKey { get; set; }
    }
}
