using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Where and how a client endpoint connects: the relay host and the session's encryption key.
    /// </summary>
    public class EndPointConfigurationMessage
    {
        public string Host { get; set; }
        public byte[] EncryptionKey { get; set; }
    }

    /// <summary>
    /// The parameters a client is launched with. They travel as a query string ("?Host=…&amp;…"):
    /// in the download URL, in the installed service's arguments, and back into this object.
    /// </summary>
    public class ClientLaunchParameters : EndPointConfigurationMessage
    {
        public static string ApplicationTitle { get; set; } = "BrisaRa";

        public Guid SessionID { get; set; }
        public SessionType SessionType { get; set; }
        public ProcessType ProcessType { get; set; }

        public ClientLaunchParameters()
        {
        }

        public ClientLaunchParameters(NameValueCollection parameters)
        {
            CopyFromParameters(this, parameters);
        }

        public static ClientLaunchParameters FromQueryString(string queryString)
        {
            return new ClientLaunchParameters(queryString.DecodeQueryString());
        }

        /// <summary>
        /// Sets each property whose name is a key of the collection; the others keep their value.
        /// </summary>
        public static void CopyFromParameters(ClientLaunchParameters clientLaunchParameters, NameValueCollection parameters)
        {
            var host = parameters["Host"];
            if (host != null)
                clientLaunchParameters.Host = host;

            var encryptionKey = parameters["EncryptionKey"];
            if (encryptionKey != null)
                clientLaunchParameters.EncryptionKey = Convert.FromBase64String(encryptionKey);

            var sessionID = parameters["SessionID"];
            if (sessionID != null)
                clientLaunchParameters.SessionID = new Guid(sessionID);

            var sessionType = parameters["SessionType"];
            if (sessionType != null)
                clientLaunchParameters.SessionType = (SessionType)Enum.Parse(typeof(SessionType), sessionType, true);

            var processType = parameters["ProcessType"];
            if (processType != null)
                clientLaunchParameters.ProcessType = (ProcessType)Enum.Parse(typeof(ProcessType), processType, true);
        }

        /// <summary>
        /// "?" and the set properties as escaped name=value pairs, with no spaces, so the result is
        /// one token of a command line.
        /// </summary>
        public static string ToQueryString(ClientLaunchParameters clientLaunchParameters)
        {
            var parameters = new List<KeyValuePair<string, string>>();

            if (clientLaunchParameters.Host != null)
                parameters.Add(Extensions.CreateKeyValuePair("Host", clientLaunchParameters.Host));

            if (clientLaunchParameters.EncryptionKey != null)
                parameters.Add(Extensions.CreateKeyValuePair("EncryptionKey", Convert.ToBase64String(clientLaunchParameters.EncryptionKey)));

            parameters.Add(Extensions.CreateKeyValuePair("SessionID", clientLaunchParameters.SessionID.ToString()));
            parameters.Add(Extensions.CreateKeyValuePair("SessionType", clientLaunchParameters.SessionType.ToString()));
            parameters.Add(Extensions.CreateKeyValuePair("ProcessType", clientLaunchParameters.ProcessType.ToString()));

            return "?" + String.Join("&", parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)).ToArray());
        }
    }
}
