/*
 * Authenticates users and reads their profiles and roles from an LDAP directory for ASP.NET
 * membership. Initialize must run first, because it opens the one shared service connection. Every
 * search goes through that connection under a lock. A search builds an escaped equality filter,
 * optionally ANDed with a configured filter. A password check finds the user's entry to get its
 * distinguished name, then binds as that DN on a separate connection. Roles come either from an
 * attribute of the user entry or from a search of role entries that hold the user's DN.
 */
namespace Evdevo.BrisaRa
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.DirectoryServices.Protocols;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Web.Security;

    public class LdapMembershipProvider : SimpleReadOnlyMembershipProvider<LdapMembershipSettings>
    {
        /// <summary>
        /// Bound with the service account and used for every search; it is also the lock object
        /// that makes searches run one at a time.
        /// </summary>
        LdapConnection connection;

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, config);

            // Comes after the base initialization because it reads Settings.
            this.connection = CreateMainConnection();
        }

        public override bool ValidateUser(string userName, string password)
        {
            // An LDAP simple bind with a DN and an empty password can be treated as an
            // unauthenticated bind and succeed, so empty passwords are refused before any bind.
            if (string.IsNullOrEmpty(password))
                return false;

            try
            {
                // Needs exactly one match, so an unknown or ambiguous user name throws and ends as
                // false.
                var result = DemandSingleEntry(base.Settings.UserRootDN, base.Settings.UserNameAttribute, userName, base.Settings.UserAdditionalFilter, base.Settings.UserNameAttribute);

                // The bind uses its own connection so the shared search connection keeps the
                // service identity. A wrong password makes Bind throw.
                using (var v = CreateValidateConnection(connection, result.DistinguishedName, password))
                    v.Bind();

                return true;
            }
            catch
            {
                // Any failure, including lookup and server errors, reports the user as not valid.
                return false;
            }
        }

        public override MembershipUser GetUser(string userName, bool userIsOnline)
        {
            var requiredAttributes = new[] { base.Settings.UserNameAttribute, base.Settings.UserDisplayNameAttribute, base.Settings.UserEmailAttribute, base.Settings.UserPasswordQuestionAttribute, base.Settings.UserCommentAttribute };
            // Attribute settings left empty are dropped, so only configured attributes are
            // requested.
            var ac = requiredAttributes.Where(a => !string.IsNullOrEmpty(a)).ToArray();
            FindEntries(base.Settings.UserRootDN, base.Settings.UserNameAttribute, userName, base.Settings.UserAdditionalFilter, ac).FirstOrDefault();

            // Unlike ValidateUser, the first of several matches is taken. Missing or unconfigured
            // attributes become empty strings. The user is always approved, never locked out, and
            // every date is DateTime.MinValue.
            return FindEntries(base.Settings.UserRootDN, base.Settings.UserNameAttribute, userName, base.Settings.UserAdditionalFilter, ac).FirstOrDefault().SafeNav(ue => new DisplayNameMembershipUser(
                Name,
                TryGetAttributeValues(ue, base.Settings.UserNameAttribute).First(),
                null,
                TryGetAttributeValues(ue, base.Settings.UserEmailAttribute).FirstOrDefault() ?? string.Empty,
                TryGetAttributeValues(ue, base.Settings.UserPasswordQuestionAttribute).FirstOrDefault() ?? string.Empty,
                TryGetAttributeValues(ue, base.Settings.UserCommentAttribute).FirstOrDefault() ?? string.Empty,
                true,
                false,
                DateTime.MinValue,
                DateTime.MinValue,
                DateTime.MinValue,
                DateTime.MinValue,
                DateTime.MinValue,
                TryGetAttributeValues(ue, base.Settings.UserDisplayNameAttribute).FirstOrDefault() ?? string.Empty));
        }

        protected override string[] QueryRolesForUser(string userName)
        {
            try
            {
                // Only the first matching user entry is used, and no match gives no roles.
                var a = FindEntries(base.Settings.UserRootDN, base.Settings.UserNameAttribute, userName, base.Settings.UserAdditionalFilter, base.Settings.UserRoleNameAttribute).FirstOrDefault();

                if (a == null)
                    return new string[0];

                // When UserRoleNameAttribute is set, each value of that attribute is a role and
                // RoleRootDN is never searched.
                if (!string.IsNullOrEmpty(base.Settings.UserRoleNameAttribute))
                    return TryGetAttributeValues(a, base.Settings.UserRoleNameAttribute).ToArray();

                // Otherwise it finds role entries under RoleRootDN whose RoleUserDNAttribute
                // equals the user's DN. The first RoleNameAttribute value of each becomes a role
                // name.
                return FindEntries(base.Settings.RoleRootDN, base.Settings.RoleUserDNAttribute, a.DistinguishedName, base.Settings.RoleAdditionalFilter, base.Settings.RoleNameAttribute).Select(sre => TryGetAttributeValues(sre, Settings.RoleNameAttribute).First()).ToArray();
            }
            catch (Exception ex)
            {
                // Errors are traced rather than thrown, so callers see an empty role list.
                TypeTrace<Exception>.TraceException(ex);
                return new string[0];
            }
        }

        protected virtual LdapConnection CreateMainConnection()
        {
            var c = new LdapConnection(Settings.Server);
            // AutoBind binds with the service credential on the first request, and AutoReconnect
            // restores a dropped session.
            c.AutoBind = true;
            c.SessionOptions.AutoReconnect = true;

            SetConnectionAuth(c, Settings.UseSsl, Settings.ServiceUser, Settings.ServicePassword);

            return c;
        }

        protected virtual LdapConnection CreateValidateConnection(LdapConnection mainConnection, string user, string password)
        {
            // Reuses the main connection's server identifier, so validation binds go to the same
            // directory.
            var c = new LdapConnection((LdapDirectoryIdentifier)mainConnection.Directory);

            // The SSL flag is taken from the shared connection's session options, not from the
            // settings.
            SetConnectionAuth(c, connection.SessionOptions.SecureSocketLayer, user, password);

            return c;
        }

        void SetConnectionAuth(LdapConnection connection, bool useSsl, string user, string password)
        {
            // Basic is an LDAP simple bind that sends the DN and password as given; useSsl decides
            // whether the session is encrypted.
            connection.AuthType = AuthType.Basic;
            connection.SessionOptions.SecureSocketLayer = useSsl;

            // With no user name, no credential is assigned to the connection.
            if (!string.IsNullOrEmpty(user))
                connection.Credential = new NetworkCredential(user, password);
        }

        IEnumerable<string> TryGetAttributeValues(SearchResultEntry entry, string attributeName)
        {
            if (string.IsNullOrEmpty(attributeName))
                return new string[0];

            // The lookup gives null when the entry lacks the attribute or the search did not
            // request it.
            var directoryAttribute = entry.Attributes[attributeName];
            if (directoryAttribute == null)
                return new string[0];

            // Values are requested as strings, and anything that is not a string is dropped.
            return directoryAttribute.GetValues(typeof(string)).SafeEnumerate().OfType<string>();
        }

        /// <summary>
        /// Each filter metacharacter becomes a backslash plus two lowercase hex digits, so "Smith
        /// (IT)*" becomes "Smith \28IT\29\2a". Null or empty input is returned unchanged.
        /// </summary>
        static string EscapeFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var builder = new StringBuilder();

            foreach (var c in value)
            {
                if (c == '\\' || c == '*' || c == '(' || c == ')' || c == '\0')
                    builder.AppendFormat("\\{0:x2}", (int)c);
                else
                    builder.Append(c);
            }

            return builder.ToString();
        }

        /// <summary>
        /// For attribute uid, value j*doe and additional filter objectClass=person, the filter is
        /// (&amp;(uid=j\2adoe)(objectClass=person)). The additional filter gets its parentheses
        /// here, so it must be written without outer ones. Only the value is escaped.
        /// </summary>
        SearchResultEntry[] FindEntries(string baseDN, string filterAttributeName, string filterAttributeValue, string additionalFilter, params string[] attributes)
        {
            lock (connection)
            {
                var filter = string.Format("({0}={1})", filterAttributeName, EscapeFilterValue(filterAttributeValue));

                if (!string.IsNullOrEmpty(additionalFilter))
                    filter = string.Format("(&{0}({1}))", filter, additionalFilter);

                // Subtree scope covers the base entry and every level below it.
                var r = new SearchRequest(baseDN, filter, SearchScope.Subtree, attributes);

                try
                {
                    var rs = (SearchResponse)connection.SendRequest(r);

                    return rs.Entries.OfType<SearchResultEntry>().ToArray();
                }
                catch (LdapException e)
                { 
                    // If the server fails partway through, for example on a size limit, any
                    // entries already received are returned instead of the error.
                    var partialResults = e.PartialResults.OfType<SearchResultEntry>().ToArray();

                    if (partialResults.Any())
                        return partialResults;

                    throw;
                }
            }
        }

        SearchResultEntry DemandSingleEntry(string baseDN, string filterAttributeName, string filterAttributeValue, string additionalFilter, params string[] attributes)
        {
            var entries = FindEntries(baseDN, filterAttributeName, filterAttributeValue, additionalFilter, attributes).ToArray();
            // Zero matches and several matches both throw, with a message such as "Expected one
            // entry, found 2."
            if (entries.Length != 1)
            {
                var message = string.Format("Expected one entry, found {0}.", entries.Length);
                throw new InvalidOperationException(message);
            }

            return entries[0];
        }
    }
}
