// Stand-in for System.DirectoryServices.Protocols (LDAP over the wire): Mono's copy of that
// framework assembly throws NotImplementedException from every call. Only the members that 014's
// LdapMembershipProvider calls, with the framework's names and meanings: a connection to
// "host[:port]" that binds simply (a DN and password, or anonymously) on first use when AutoBind is
// set, and subtree/one-level/base searches whose entries and string attribute values come back;
// a failure is an LdapException with the server's result code and the entries received before it.
// The protocol work is done by OpenLDAP's client library (libldap), as .NET's own Linux build of
// this assembly does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Runtime.InteropServices;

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
        // LDAP result code: the server can't be reached.
        const int ServerDown = 81;

        IntPtr ld;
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
            EnsureInitialized();

            var password = AuthType == AuthType.Anonymous || Credential == null ? "" : Credential.Password ?? "";
            var passwordBytes = Encoding.UTF8.GetBytes(password);
            var passwordHandle = GCHandle.Alloc(passwordBytes, GCHandleType.Pinned);

            try
            {
                var credentials = new Native.berval { bv_len = (IntPtr)passwordBytes.Length, bv_val = passwordHandle.AddrOfPinnedObject() };
                var dn = AuthType == AuthType.Anonymous || Credential == null ? null : Credential.UserName;

                ThrowIfError(Native.ldap_sasl_bind_s(ld, dn, null, ref credentials, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero), null);
            }
            finally
            {
                passwordHandle.Free();
            }

            isBound = true;
        }

        public DirectoryResponse SendRequest(DirectoryRequest request)
        {
            var searchRequest = request as SearchRequest;
            if (searchRequest == null)
                throw new NotSupportedException("Only search requests are supported.");

            EnsureInitialized();

            if (AutoBind && !isBound)
                Bind();

            // An empty list of attribute names asks for all of them, as a null name in the list does.
            var attributes = searchRequest.Attributes.Where(a => !string.IsNullOrEmpty(a)).ToArray();
            IntPtr result;

            var error = Native.ldap_search_ext_s(ld, searchRequest.DistinguishedName, (int)searchRequest.Scope, searchRequest.Filter, attributes.Length == 0 ? null : attributes.Concat(new string[] { null }).ToArray(), 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, out result);

            // A lost connection is made again, and the search sent once more, when AutoReconnect is set.
            if (error == Native.LDAP_SERVER_DOWN && SessionOptions.AutoReconnect)
            {
                if (result != IntPtr.Zero)
                    Native.ldap_msgfree(result);
                Dispose();
                return SendRequest(request);
            }

            var entries = new List<SearchResultEntry>();

            try
            {
                for (var entry = Native.ldap_first_entry(ld, result); entry != IntPtr.Zero; entry = Native.ldap_next_entry(ld, entry))
                    entries.Add(new SearchResultEntry(TakeString(Native.ldap_get_dn(ld, entry)), new SearchResultAttributeCollection(GetAttributes(entry))));
            }
            finally
            {
                if (result != IntPtr.Zero)
                    Native.ldap_msgfree(result);
            }

            ThrowIfError(error, entries);

            return new SearchResponse(new SearchResultEntryCollection(entries));
        }

        IEnumerable<DirectoryAttribute> GetAttributes(IntPtr entry)
        {
            var attributes = new List<DirectoryAttribute>();
            IntPtr ber;

            for (var namePointer = Native.ldap_first_attribute(ld, entry, out ber); namePointer != IntPtr.Zero; namePointer = Native.ldap_next_attribute(ld, entry, ber))
            {
                var name = TakeString(namePointer);
                var values = new List<string>();
                var valuesPointer = Native.ldap_get_values_len(ld, entry, name);

                if (valuesPointer != IntPtr.Zero)
                {
                    for (var i = 0; ; i++)
                    {
                        var valuePointer = Marshal.ReadIntPtr(valuesPointer, i * IntPtr.Size);
                        if (valuePointer == IntPtr.Zero)
                            break;

                        var value = (Native.berval)Marshal.PtrToStructure(valuePointer, typeof(Native.berval));
                        var bytes = new byte[(int)value.bv_len];
                        Marshal.Copy(value.bv_val, bytes, 0, bytes.Length);
                        values.Add(Encoding.UTF8.GetString(bytes));
                    }

                    Native.ldap_value_free_len(valuesPointer);
                }

                attributes.Add(new DirectoryAttribute(name, values.ToArray()));
            }

            if (ber != IntPtr.Zero)
                Native.ber_free(ber, 0);

            return attributes;
        }

        static string TakeString(IntPtr pointer)
        {
            var text = Marshal.PtrToStringAnsi(pointer);
            Native.ldap_memfree(pointer);
            return text;
        }

        static void ThrowIfError(int error, IEnumerable<object> partialResults)
        {
            if (error == 0)
                return;

            // libldap's codes below zero are its own (the server can't be reached, a bad filter ...).
            var message = Marshal.PtrToStringAnsi(Native.ldap_err2string(error));
            throw new LdapException(error == Native.LDAP_SERVER_DOWN ? ServerDown : error, message, partialResults ?? new object[0]);
        }

        /// <summary>
        /// Opens the session on first use: ldap:// to host[:port], or ldaps:// with SecureSocketLayer;
        /// LDAP version 3. The connection itself is made by the first operation; a new session must
        /// bind again.
        /// </summary>
        void EnsureInitialized()
        {
            if (ld != IntPtr.Zero)
                return;

            var server = ((LdapDirectoryIdentifier)Directory).Servers.FirstOrDefault() ?? "localhost";
            var uri = (SessionOptions.SecureSocketLayer ? "ldaps://" : "ldap://") + server;

            ThrowIfError(Native.ldap_initialize(out ld, uri), null);

            var version = 3;
            Native.ldap_set_option(ld, Native.LDAP_OPT_PROTOCOL_VERSION, ref version);
            isBound = false;
        }

        public void Dispose()
        {
            if (ld != IntPtr.Zero)
                Native.ldap_unbind_ext_s(ld, IntPtr.Zero, IntPtr.Zero);

            ld = IntPtr.Zero;
        }

        /// <summary>OpenLDAP's client library, the one slapd's package brings.</summary>
        static class Native
        {
            const string Ldap = "libldap-2.5.so.0";
            const string Lber = "liblber-2.5.so.0";

            public const int LDAP_OPT_PROTOCOL_VERSION = 0x0011;
            public const int LDAP_SERVER_DOWN = -1;

            [StructLayout(LayoutKind.Sequential)]
            public struct berval
            {
                public IntPtr bv_len;
                public IntPtr bv_val;
            }

            [DllImport(Ldap)] public static extern int ldap_initialize(out IntPtr ld, string uri);
            [DllImport(Ldap)] public static extern int ldap_set_option(IntPtr ld, int option, ref int invalue);
            [DllImport(Ldap)] public static extern int ldap_sasl_bind_s(IntPtr ld, string dn, string mechanism, ref berval cred, IntPtr serverctrls, IntPtr clientctrls, IntPtr servercredp);
            [DllImport(Ldap)] public static extern int ldap_search_ext_s(IntPtr ld, string @base, int scope, string filter, string[] attrs, int attrsonly, IntPtr serverctrls, IntPtr clientctrls, IntPtr timeout, int sizelimit, out IntPtr res);
            [DllImport(Ldap)] public static extern IntPtr ldap_first_entry(IntPtr ld, IntPtr chain);
            [DllImport(Ldap)] public static extern IntPtr ldap_next_entry(IntPtr ld, IntPtr entry);
            [DllImport(Ldap)] public static extern IntPtr ldap_get_dn(IntPtr ld, IntPtr entry);
            [DllImport(Ldap)] public static extern IntPtr ldap_first_attribute(IntPtr ld, IntPtr entry, out IntPtr ber);
            [DllImport(Ldap)] public static extern IntPtr ldap_next_attribute(IntPtr ld, IntPtr entry, IntPtr ber);
            [DllImport(Ldap)] public static extern IntPtr ldap_get_values_len(IntPtr ld, IntPtr entry, string target);
            [DllImport(Ldap)] public static extern void ldap_value_free_len(IntPtr vals);
            [DllImport(Ldap)] public static extern void ldap_memfree(IntPtr p);
            [DllImport(Ldap)] public static extern int ldap_msgfree(IntPtr lm);
            [DllImport(Ldap)] public static extern int ldap_unbind_ext_s(IntPtr ld, IntPtr serverctrls, IntPtr clientctrls);
            [DllImport(Ldap)] public static extern IntPtr ldap_err2string(int err);
            [DllImport(Lber)] public static extern void ber_free(IntPtr ber, int freebuf);
        }
    }
}
