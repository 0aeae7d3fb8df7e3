extern alias Server;

using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Server::Evdevo.BrisaRa;
using Xunit;

namespace Evdevo.BrisaRa.Tests
{
    /// <summary>
    /// An OpenLDAP server (slapd) on a free loopback port, with a database made in a temporary
    /// folder from a few users and groups; stopped and removed at the end.
    /// </summary>
    public sealed class SlapdFixture : IDisposable
    {
        const string Suffix = "dc=example,dc=test";
        readonly string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        readonly Process process;

        public SlapdFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Directory.CreateDirectory(Path.Combine(directory, "db"));
            var configPath = Path.Combine(directory, "slapd.conf");
            File.WriteAllText(configPath, string.Join("\n",
                "include /etc/ldap/schema/core.schema",
                "include /etc/ldap/schema/cosine.schema",
                "include /etc/ldap/schema/inetorgperson.schema",
                "pidfile " + Path.Combine(directory, "slapd.pid"),
                "modulepath /usr/lib/ldap",
                "moduleload back_mdb",
                "database mdb",
                "maxsize 10485760",
                "suffix \"" + Suffix + "\"",
                "rootdn \"cn=admin," + Suffix + "\"",
                "rootpw adminpw",
                "directory " + Path.Combine(directory, "db"),
                ""));

            var dataPath = Path.Combine(directory, "data.ldif");
            File.WriteAllText(dataPath, string.Join("\n\n",
                Entry(Suffix, "objectClass: dcObject", "objectClass: organization", "o: Example", "dc: example"),
                Entry("ou=people," + Suffix, "objectClass: organizationalUnit", "ou: people"),
                Entry("ou=others," + Suffix, "objectClass: organizationalUnit", "ou: others"),
                Entry("ou=groups," + Suffix, "objectClass: organizationalUnit", "ou: groups"),
                User("alice", "people", "Alice Example", "alicepw", "staff"),
                User("bob", "people", "Bob Example", "bobpw", "contractor"),
                User("carol", "people", "Carol Example", "carolpw", "staff"),
                User("carol", "others", "Carol Other", "carolpw", "staff"),
                Entry("cn=Administrators,ou=groups," + Suffix, "objectClass: groupOfNames", "cn: Administrators", "member: uid=alice,ou=people," + Suffix),
                Entry("cn=Support,ou=groups," + Suffix, "objectClass: groupOfNames", "cn: Support", "member: uid=alice,ou=people," + Suffix, "member: uid=bob,ou=people," + Suffix, "description: Support staff")) + "\n");

            Run("/usr/sbin/slapadd", "-f " + configPath + " -l " + dataPath).WaitForExit();

            process = Run("/usr/sbin/slapd", "-f " + configPath + " -h ldap://127.0.0.1:" + Port + "/ -d 0");

            for (var i = 0; ; i++)
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                        break;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
        }

        public int Port { get; }

        public NameValueCollection CreateConfig(params string[] namesAndValues)
        {
            // As web.config's membership entry gives them to Initialize.
            var config = new NameValueCollection
            {
                { "server", "127.0.0.1:" + Port },
                { "serviceUser", "cn=admin," + Suffix },
                { "servicePassword", "adminpw" },
                { "userRootDN", Suffix },
                { "userNameAttribute", "uid" },
                { "userDisplayNameAttribute", "cn" },
                { "userEmailAttribute", "mail" },
                { "roleRootDN", "ou=groups," + Suffix },
                { "roleNameAttribute", "cn" },
                { "roleUserDNAttribute", "member" },
            };

            for (var i = 0; i < namesAndValues.Length; i += 2)
                config[namesAndValues[i]] = namesAndValues[i + 1];

            return config;
        }

        static string Entry(string dn, params string[] lines) => "dn: " + dn + "\n" + string.Join("\n", lines);

        static string User(string uid, string ou, string name, string password, string employeeType) =>
            Entry("uid=" + uid + ",ou=" + ou + "," + Suffix, "objectClass: inetOrgPerson", "uid: " + uid, "cn: " + name, "sn: Example",
                "mail: " + uid + "@example.test", "userPassword: " + password, "employeeType: " + employeeType);

        static Process Run(string fileName, string arguments) =>
            Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            Directory.Delete(directory, true);
        }
    }

    /// <summary>
    /// LdapMembershipProvider as web.config's membership section sets it up, against slapd. Roles
    /// are read through QueryRolesForUser, the lookup under GetRolesForUser's request cache.
    /// </summary>
    public class LdapMembershipTests : IClassFixture<SlapdFixture>
    {
        readonly SlapdFixture slapd;

        public LdapMembershipTests(SlapdFixture slapd)
        {
            this.slapd = slapd;
        }

        class Provider : LdapMembershipProvider
        {
            public string[] GetRolesForUser(string userName) => QueryRolesForUser(userName);
        }

        Provider CreateProvider(params string[] namesAndValues)
        {
            var provider = new Provider();
            provider.Initialize("LdapMembershipProvider", slapd.CreateConfig(namesAndValues));
            return provider;
        }

        [Fact]
        public void LoginChecksDirectoryPasswordAndRolesComeFromGroups()
        {
            var provider = CreateProvider();

            Assert.True(provider.ValidateUser("alice", "alicepw"));
            Assert.False(provider.ValidateUser("alice", "wrong"));
            Assert.False(provider.ValidateUser("nobody", "alicepw"));

            Assert.Equal(new[] { "Administrators", "Support" }, provider.GetRolesForUser("alice").OrderBy(r => r));
            Assert.Equal(new[] { "Support" }, provider.GetRolesForUser("bob"));

            var user = (DisplayNameMembershipUser)provider.GetUser("alice", false);
            Assert.Equal("Alice Example", user.UserDisplayName);
            Assert.Equal("alice@example.test", user.Email);
        }

        [Fact]
        public void RolesComeFromUserAttributeWhenOneIsSet()
        {
            var provider = CreateProvider("userRoleNameAttribute", "employeeType");

            Assert.Equal(new[] { "contractor" }, provider.GetRolesForUser("bob"));
        }

        [Fact]
        public void NameIsEscapedAndAdditionalFilterNarrowsUsers()
        {
            Assert.False(CreateProvider().ValidateUser("a*", "alicepw"));

            var provider = CreateProvider("userAdditionalFilter", "employeeType=staff");

            Assert.True(provider.ValidateUser("alice", "alicepw"));
            Assert.False(provider.ValidateUser("bob", "bobpw"));
        }

        [Fact]
        public void SeveralEntriesOrEmptyPasswordAreRefused()
        {
            var provider = CreateProvider();

            Assert.False(provider.ValidateUser("carol", "carolpw"));
            Assert.False(provider.ValidateUser("alice", ""));
        }

        [Fact]
        public void RoleWithoutNameAttributeIsTracedAndGivesNoRoles()
        {
            var trace = new StringWriter();
            TypeTrace<Exception>.Source.AddListener(new TextWriterTraceListener(trace));
            TypeTrace<Exception>.Source.SetLevel(-1);

            var provider = CreateProvider("roleNameAttribute", "description");

            Assert.Empty(provider.GetRolesForUser("alice"));
            Assert.Contains("InvalidOperationException", trace.ToString());
        }
    }
}
