extern alias Server;

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using Server::Evdevo.BrisaRa;
using S = Server::Evdevo.BrisaRa;
using Xunit;

namespace Evdevo.BrisaRa.Tests
{
    /// <summary>
    /// An OpenLDAP server (slapd) on a free loopback port, with a database made in a temporary
    /// folder from a few users and groups; stopped and removed at the end.
    /// </summary>
    public sealed class SlapdFixture : IDisposable
    {
        public const string Suffix = "dc=example,dc=test";
        readonly string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        readonly Process process;

        public SlapdFixture()
        {
            Port = TestPaths.GetFreeLoopbackPort();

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
                Entry("cn=Administrator,ou=groups," + Suffix, "objectClass: groupOfNames", "cn: Administrator", "member: uid=alice,ou=people," + Suffix),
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

            Assert.Equal(new[] { "Administrator", "Support" }, provider.GetRolesForUser("alice").OrderBy(r => r));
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
    /// <summary>
    /// The web server as the program starts it, with web.config's membership pointed at the
    /// directory: its login page checks directory passwords, and the Administer permission comes
    /// with the directory group named as the role that holds it.
    /// </summary>
    public class LdapWebLoginTests : IClassFixture<SlapdFixture>, IDisposable
    {
        readonly string root = TestPaths.CreateInstallRoot("web-");
        readonly string baseUri;
        readonly S.WebServerAppDomainService service;
        readonly CookieContainer cookies = new CookieContainer();

        public LdapWebLoginTests(SlapdFixture slapd)
        {
            Directory.CreateDirectory(Path.Combine(root, "App_Data"));
            File.WriteAllText(Path.Combine(root, "App_Data", "Role.xml"), "<Roles><Role><Name>Administrator</Name><PermissionEntries><PermissionEntry Name=\"Administer\" AccessControlType=\"Allow\" /></PermissionEntries></Role></Roles>");

            baseUri = "http://127.0.0.1:" + TestPaths.GetFreeLoopbackPort();

            TestPaths.SetAppSetting(root, "WebServerListenUri", baseUri + "/");
            TestPaths.SetAppSetting(root, "IsSetup", "true");
            var configPath = Path.Combine(root, "web.config");
            var document = XDocument.Load(configPath);
            var membership = document.Root.Element("system.web").Element("membership");
            membership.SetAttributeValue("defaultProvider", "LdapMembershipProvider");
            var ldap = membership.Element("providers").Elements("add").Single(e => (string)e.Attribute("name") == "LdapMembershipProvider");
            var config = slapd.CreateConfig();
            foreach (string key in config)
                ldap.SetAttributeValue(key, config[key]);
            document.Save(configPath);

            service = new S.WebServerAppDomainService("BrisaRa Web Server LDAP Test", null, root, null);
            service.StartService();
        }

        public void Dispose()
        {
            service.StopService();
            Directory.Delete(root, true);
        }

        HttpWebResponse Request(string path, IDictionary<string, string> form = null)
        {
            return TestPaths.Send(baseUri + path, cookies, form);
        }

        /// <summary>Logs in on the login page's form, as posted back; returns the response.</summary>
        HttpWebResponse LogIn(string userName, string password)
        {
            const string loginPath = "/Login.aspx?ReturnUrl=%2fHost";
            string page;
            using (var response = Request(loginPath))
            using (var reader = new StreamReader(response.GetResponseStream()))
                page = reader.ReadToEnd();

            var form = Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\"").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => HttpUtility.HtmlDecode(m.Groups[2].Value));
            form["UserNameBox"] = userName;
            form["PasswordBox"] = password;
            form["LoginButton"] = "Login";
            return Request(loginPath, form);
        }

        [Fact]
        public void LoginAcceptsDirectoryPasswordAndRolesComeFromGroups()
        {
            using (var response = LogIn("alice", "wrong"))
            using (var reader = new StreamReader(response.GetResponseStream()))
                Assert.Contains("Login failed.", reader.ReadToEnd());

            using (var response = LogIn("bob", "bobpw"))
                Assert.Equal("/Host", response.Headers["Location"]);
            using (var response = Request("/Administration"))
                Assert.EndsWith("Reason=" + (int)S.LoginReason.PermissionsInsufficient, response.Headers["Location"]);

            using (var response = LogIn("alice", "alicepw"))
                Assert.Equal("/Host", response.Headers["Location"]);
            using (var response = Request("/Host"))
            using (var reader = new StreamReader(response.GetResponseStream()))
                Assert.Contains("Signed in as Alice Example.", reader.ReadToEnd());
            using (var response = Request("/Administration"))
                Assert.Null(response.Headers["Location"]);
        }
    }
}
