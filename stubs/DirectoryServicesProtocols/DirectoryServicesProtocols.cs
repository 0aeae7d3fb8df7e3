// Stand-in for System.DirectoryServices.Protocols (LDAP over the wire): Mono's copy of that
// framework assembly throws NotImplementedException from every call. Only the members that 014's
// LdapMembershipProvider calls, with the framework's names and meanings: a connection to
// "host[:port]" that binds simply (a DN and password, or anonymously) on first use when AutoBind is
// set, and subtree/one-level/base searches whose entries and string attribute values come back;
// a failure is an LdapException with the server's result code and the entries received before it.
// The protocol work is done by Novell.Directory.Ldap, which Mono ships.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using NovellLdap = Novell.Directory.Ldap;

namespace System.DirectoryServices.Protocols
{
    public enum AuthType
    {
        Anonymous = 0,
        Basic = 1
    }

    public enum SearchScope
    {
        Base = 0,
        OneLevel = 1,
        Subtree = 2
    }

    public abstract class DirectoryIdentifier
    {
    }

    public class LdapDirectoryIdentifier : DirectoryIdentifier
    {
        public LdapDirectoryIdentifier(string server)
        {
            Servers = new[] { server };
        }

        public string[] Servers { get; private set; }
    }

    public abstract class DirectoryRequest
    {
    }

    public abstract class DirectoryResponse
    {
    }

    public class SearchRequest : DirectoryRequest
    {
        public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
        {
            DistinguishedName = distinguishedName;
            Filter = ldapFilter;
            Scope = searchScope;
            Attributes = attributeList ?? new string[0];
        }

        public string DistinguishedName { get; set; }
        public string Filter { get; set; }
        public SearchScope Scope { get; set; }
        public string[] Attributes { get; private set; }
    }

    public class SearchResponse : DirectoryResponse
    {
        internal SearchResponse(SearchResultEntryCollection entries)
        {
            Entries = entries;
        }

        public SearchResultEntryCollection Entries { get; private set; }
    }

    public class SearchResultEntryCollection : ReadOnlyCollectionBase
    {
        internal SearchResultEntryCollection(IEnumerable<SearchResultEntry> entries)
        {
            InnerList.AddRange(entries.ToArray());
        }

        public SearchResultEntry this[int index] { get { return (SearchResultEntry)InnerList[index]; } }
    }

    public class PartialResultsCollection : ReadOnlyCollectionBase
    {
        internal PartialResultsCollection(IEnumerable<object> results)
        {
            InnerList.AddRange(results.ToArray());
        }

        public object this[int index] { get { return InnerList[index]; } }
    }

    public class SearchResultEntry
    {
        internal SearchResultEntry(string distinguishedName, SearchResultAttributeCollection attributes)
        {
            DistinguishedName = distinguishedName;
            Attributes = attributes;
        }

        public string DistinguishedName { get; private set; }
        public SearchResultAttributeCollection Attributes { get; private set; }
    }

    /// <summary>
    /// Attribute names are matched without regard to case, as LDAP does; a name the entry lacks
    /// gives null.
    /// </summary>
    public class SearchResultAttributeCollection : DictionaryBase
    {
        internal SearchResultAttributeCollection(IEnumerable<DirectoryAttribute> attributes)
        {
            foreach (var attribute in attributes)
                Dictionary[attribute.Name.ToLowerInvariant()] = attribute;
        }

        public DirectoryAttribute this[string attributeName] { get { return (DirectoryAttribute)Dictionary[attributeName.ToLowerInvariant()]; } }
    }

    public class DirectoryAttribute
    {
        string[] values;

        internal DirectoryAttribute(string name, string[] values)
        {
            Name = name;
            this.values = values;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Values as strings, or as their UTF-8 bytes when byte[] is asked for.
        /// </summary>
        public object[] GetValues(Type valuesType)
        {
            if (valuesType == typeof(string))
                return values.ToArray<object>();

            if (valuesType == typeof(byte[]))
                return values.Select(v => (object)Encoding.UTF8.GetBytes(v)).ToArray();

            throw new ArgumentException("Only string and byte[] values are supported.", "valuesType");
        }
    }

    public class DirectoryException : Exception
    {
        public DirectoryException(string message) : base(message)
        {
        }
    }

    public class LdapException : DirectoryException
    {
        public LdapException(int errorCode, string message) : this(errorCode, message, new object[0])
        {
        }

        internal LdapException(int errorCode, string message, IEnumerable<object> partialResults) : base(message)
        {
            ErrorCode = errorCode;
            PartialResults = new PartialResultsCollection(partialResults);
        }

        public int ErrorCode { get; private set; }
        public PartialResultsCollection PartialResults { get; private set; }
    }

    public class LdapSessionOptions
    {
        public bool AutoReconnect { get; set; }
        public bool SecureSocketLayer { get; set; }
    }

    public class LdapConnection : IDisposable
    {
        // The port of ldap:// and of ldaps://.
        const int DefaultPort = 389;
        const int DefaultSslPort = 636;
        // LDAP result code: the server can't be reached.
        const int ServerDown = 81;

        NovellLdap.LdapConnection connection;
        bool isBound;

        public LdapConnection(string server) : this(new LdapDirectoryIdentifier(server))
        {
        }

        public LdapConnection(LdapDirectoryIdentifier identifier)
        {
            Directory = identifier;
            AuthType = AuthType.Basic;
            SessionOptions = new LdapSessionOptions();
        }

        public DirectoryIdentifier Directory { get; private set; }
        public AuthType AuthType { get; set; }
        public bool AutoBind { get; set; }
        public NetworkCredential Credential { private get; set; }
        public LdapSessionOptions SessionOptions { get; private set; }

        public void Bind()
        {
            EnsureConnected();

            try
            {
                if (AuthType == AuthType.Anonymous || Credential == null)
                    connection.Bind(3, null, (string)null);
                else
                    connection.Bind(3, Credential.UserName, Credential.Password);
            }
            catch (NovellLdap.LdapException ex)
            {
                throw new LdapException(ex.ResultCode, ex.LdapErrorMessage ?? ex.Message);
            }

            isBound = true;
        }

        public DirectoryResponse SendRequest(DirectoryRequest request)
        {
            var searchRequest = request as SearchRequest;
            if (searchRequest == null)
                throw new NotSupportedException("Only search requests are supported.");

            EnsureConnected();

            if (AutoBind && !isBound)
                Bind();

            var entries = new List<SearchResultEntry>();

            // An empty list of attribute names asks for all of them, as a null name in the list does.
            var attributes = searchRequest.Attributes.Where(a => !string.IsNullOrEmpty(a)).ToArray();

            try
            {
                var results = connection.Search(searchRequest.DistinguishedName, (int)searchRequest.Scope, searchRequest.Filter, attributes.Length == 0 ? null : attributes, false);

                while (results.hasMore())
                {
                    var entry = results.next();
                    var entryAttributes = entry.getAttributeSet().Cast<NovellLdap.LdapAttribute>().Select(a => new DirectoryAttribute(a.Name, a.StringValueArray));

                    entries.Add(new SearchResultEntry(entry.DN, new SearchResultAttributeCollection(entryAttributes)));
                }
            }
            catch (NovellLdap.LdapException ex)
            {
                throw new LdapException(ex.ResultCode, ex.LdapErrorMessage ?? ex.Message, entries);
            }

            return new SearchResponse(new SearchResultEntryCollection(entries));
        }

        /// <summary>
        /// Connects on first use, and again after the connection was lost when AutoReconnect is
        /// set; a new connection must bind again.
        /// </summary>
        void EnsureConnected()
        {
            if (connection != null && connection.Connected)
                return;

            if (connection != null && !SessionOptions.AutoReconnect)
                throw new LdapException(ServerDown, "The LDAP server is unavailable.");

            var server = ((LdapDirectoryIdentifier)Directory).Servers.FirstOrDefault() ?? "localhost";
            var colonIndex = server.LastIndexOf(':');
            var host = colonIndex < 0 ? server : server.Substring(0, colonIndex);
            var port = colonIndex < 0 ? (SessionOptions.SecureSocketLayer ? DefaultSslPort : DefaultPort) : int.Parse(server.Substring(colonIndex + 1));

            var c = new NovellLdap.LdapConnection();
            c.SecureSocketLayer = SessionOptions.SecureSocketLayer;

            try
            {
                c.Connect(host, port);
            }
            catch (NovellLdap.LdapException ex)
            {
                throw new LdapException(ex.ResultCode, ex.LdapErrorMessage ?? ex.Message);
            }

            connection = c;
            isBound = false;
        }

        public void Dispose()
        {
            if (connection != null && connection.Connected)
                connection.Disconnect();
        }
    }
}
