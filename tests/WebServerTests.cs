extern alias Server;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;
using Xunit;
using S = Server::Evdevo.BrisaRa;

namespace Evdevo.BrisaRa.Tests
{
    /// <summary>
    /// The web server as the program starts it (the Web Server service creating the ASP.NET domain
    /// with WebServer in it) over an install root that holds the repository's web.config, pages and
    /// web resources and a copy of Bin; driven over HTTP on loopback.
    /// </summary>
    public class WebServerTests : IDisposable
    {
        readonly string root, baseUri;
        WebServerService service;
        CookieContainer cookies = new CookieContainer();

        /// <summary>The service, keeping the domain's root object it creates.</summary>
        class WebServerService : S.WebServerAppDomainService
        {
            public WebServerService(string basePath) : base("BrisaRa Web Server Test", null, basePath, null) { }

            public S.AppDomainRoot Root { get; private set; }

            protected override S.AppDomainRoot CreateAppDomainRoot() { return Root = base.CreateAppDomainRoot(); }
        }

        /// <summary>Runs a request inside the ASP.NET domain, as if from another address.</summary>
        public class RemoteRequester : MarshalByRefObject
        {
            public int Get(string page, string remoteAddress)
            {
                var request = new RemoteWorkerRequest(page, remoteAddress);
                HttpRuntime.ProcessRequest(request);
                request.Ended.WaitOne(60000);
                return request.StatusCode;
            }

            class RemoteWorkerRequest : SimpleWorkerRequest
            {
                readonly string remoteAddress;
                public readonly ManualResetEvent Ended = new ManualResetEvent(false);
                public int StatusCode;

                public RemoteWorkerRequest(string page, string remoteAddress) : base(page, string.Empty, new StringWriter()) { this.remoteAddress = remoteAddress; }
                public override string GetRemoteAddress() { return remoteAddress; }
                public override void SendStatus(int statusCode, string statusDescription) { StatusCode = statusCode; }
                public override void EndOfRequest() { Ended.Set(); }
            }
        }

        public WebServerTests()
        {
            root = TestPaths.CreateInstallRoot("web-");

            var port = TestPaths.GetFreeLoopbackPort();
            baseUri = "http://127.0.0.1:" + port;
            TestPaths.SetAppSetting(root, "WebServerListenUri", baseUri + "/");
        }

        public void Dispose()
        {
            if (service != null)
                service.StopService();
            Directory.Delete(root, true);
        }

        void StartWebServer()
        {
            service = new WebServerService(root);
            service.StartService();
        }

        /// <summary>
        /// A user in App_Data/User.xml; the 20-byte password hash is the provider's SHA-1 form.
        /// </summary>
        void AddUser(string name, string password, string passwordQuestion, params string[] roles)
        {
            var path = Path.Combine(root, "App_Data", "User.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var document = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("Users"));
            document.Root.Add(new XElement("User",
                new XElement("CreationDate", "2026-01-01T00:00:00Z"),
                new XElement("IsApproved", "true"),
                new XElement("Name", name),
                new XElement("PasswordHash", Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.Default.GetBytes(password)))),
                passwordQuestion == null ? null : new XElement("PasswordQuestion", passwordQuestion),
                new XElement("Roles", roles.Select(r => new XElement("string", r)))));
            document.Save(path);
        }

        HttpWebResponse Request(string path, IDictionary<string, string> form = null, string authorization = null, string oneTimePassword = null)
        {
            return TestPaths.Send(baseUri + path, cookies, form, request =>
            {
                if (authorization != null)
                    request.Headers["Authorization"] = authorization;
                if (oneTimePassword != null)
                    request.Headers["X-One-Time-Password"] = oneTimePassword;
            });
        }

        static string ReadBody(HttpWebResponse response)
        {
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        /// <summary>Posts the page's form back: its inputs, as rendered, with the given values.</summary>
        string PostBack(string path, string page, IDictionary<string, string> values, out HttpWebResponse response)
        {
            var form = Regex.Matches(page, "<input[^>]*>").Cast<Match>()
                .Select(m => new { Name = Regex.Match(m.Value, "name=\"([^\"]*)\""), Value = Regex.Match(m.Value, "value=\"([^\"]*)\""), Type = Regex.Match(m.Value, "type=\"([^\"]*)\"").Groups[1].Value })
                .Where(i => i.Name.Success && i.Type != "submit")
                .ToDictionary(i => HttpUtility.HtmlDecode(i.Name.Groups[1].Value), i => HttpUtility.HtmlDecode(i.Value.Groups[1].Value));
            foreach (var value in values)
                form[value.Key] = value.Value;
            response = Request(path, form);
            return ReadBody(response);
        }

        HttpStatusCode WaitForStatus(string path, HttpStatusCode statusCode)
        {
            var status = default(HttpStatusCode);
            for (var i = 0; i < 60 && status != statusCode; i++)
            {
                try
                {
                    using (var response = Request(path))
                        status = response.StatusCode;
                }
                catch (WebException)
                {
                }
                if (status != statusCode)
                    Thread.Sleep(1000);
            }
            return status;
        }

        static string Basic(string userName, string password)
        {
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
        }

        /// <summary>The RFC 6238 code of a base32 key now (six digits, 30-second steps).</summary>
        static string GetTimeBasedCode(byte[] key)
        {
            var step = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
            var hash = new HMACSHA1(key).ComputeHash(Enumerable.Reverse(BitConverter.GetBytes(step)).ToArray());
            var offset = hash[19] & 0x0f;
            var number = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            return (number % 1000000).ToString("000000");
        }

        [Fact]
        public void SetupWizardCreatesAdministratorAndMarksSetupComplete()
        {
            StartWebServer();

            // Before setup a page request goes to the setup page.
            using (var response = Request("/Host"))
            {
                Assert.Equal(HttpStatusCode.Found, response.StatusCode);
                Assert.Equal("/SetupWizard.aspx", response.Headers["Location"]);
            }

            var page = ReadBody(Request("/SetupWizard"));
            HttpWebResponse postResponse;
            const string next = "Wizard$StartNavigationTemplateContainerID$StartNextButton";

            // An empty or a mismatched password keeps the wizard on its first step.
            var refused = PostBack("/SetupWizard", page, new Dictionary<string, string> { { "Wizard$UserNameBox", "admin" }, { "Wizard$PasswordBox", "" }, { "Wizard$ConfirmPasswordBox", "" }, { next, "Next" } }, out postResponse);
            Assert.Contains("A password is required.", refused);
            refused = PostBack("/SetupWizard", page, new Dictionary<string, string> { { "Wizard$UserNameBox", "admin" }, { "Wizard$PasswordBox", "one" }, { "Wizard$ConfirmPasswordBox", "two" }, { next, "Next" } }, out postResponse);
            Assert.Contains("The passwords do not match.", refused);

            var finishStep = PostBack("/SetupWizard", page, new Dictionary<string, string> { { "Wizard$UserNameBox", "admin" }, { "Wizard$PasswordBox", "Secret1!" }, { "Wizard$ConfirmPasswordBox", "Secret1!" }, { next, "Next" } }, out postResponse);
            var complete = PostBack("/SetupWizard", finishStep, new Dictionary<string, string> { { "Wizard$FinishNavigationTemplateContainerID$FinishButton", "Finish" } }, out postResponse);
            Assert.Contains("Setup is complete.", complete);

            var user = XDocument.Load(Path.Combine(root, "App_Data", "User.xml")).Root.Elements("User").Single();
            Assert.Equal("admin", (string)user.Element("Name"));
            Assert.Equal("Administrator", (string)user.Element("Roles").Element("string"));
            var role = XDocument.Load(Path.Combine(root, "App_Data", "Role.xml")).Root.Elements("Role").Single();
            Assert.Contains(role.Element("PermissionEntries").Elements(), e => (string)e.Attribute("Name") == "Administer");
            Assert.Contains(role.Element("PermissionEntries").Elements(), e => (string)e.Attribute("Name") == "ViewSessionWithoutConsent");
            Assert.Contains("<add key=\"IsSetup\" value=\"true\" />", File.ReadAllText(Path.Combine(root, "web.config")));

            // The saved web.config restarts the domain; then the setup page is refused.
            Assert.Equal(HttpStatusCode.Forbidden, WaitForStatus("/SetupWizard", HttpStatusCode.Forbidden));
        }

        [Fact]
        public void SetupGateRefusesOtherAddressesUnlessRemoteSetupIsAllowed()
        {
            StartWebServer();
            var webDomain = service.Root.GetAppDomain();
            var requester = (RemoteRequester)webDomain.CreateInstanceFromAndUnwrap(typeof(RemoteRequester).Assembly.Location, typeof(RemoteRequester).FullName);

            Assert.Equal(403, requester.Get("Guest.aspx", "192.0.2.10"));
            Assert.Equal(302, requester.Get("Guest.aspx", "127.0.0.1"));

            service.StopService();
            TestPaths.SetAppSetting(root, "AllowRemoteSetup", "true");
            service = null;
            StartWebServer();
            webDomain = service.Root.GetAppDomain();
            requester = (RemoteRequester)webDomain.CreateInstanceFromAndUnwrap(typeof(RemoteRequester).Assembly.Location, typeof(RemoteRequester).FullName);

            Assert.Equal(302, requester.Get("Guest.aspx", "192.0.2.10"));
        }

        [Fact]
        public void LoginGivesTicketForGoodCredentialsAndOneTimePassword()
        {
            TestPaths.SetAppSetting(root, "IsSetup", "true");
            var key = "JBSWY3DPEHPK3PXP";
            AddUser("admin", "Secret1!", null, "Administrator");
            AddUser("tech", "TechPw1", "goog:" + key);
            AddUser("yubi", "YubiPw1", "yubi:cccccccccccb");
            StartWebServer();

            // Anonymous: sent to the login page with where it came from and why.
            using (var response = Request("/Host"))
                Assert.Equal("/Login.aspx?ReturnUrl=%2fHost&Reason=" + (int)S.LoginReason.NotAuthenticated, response.Headers["Location"]);

            var loginPath = "/Login.aspx?ReturnUrl=%2fHost";
            var page = ReadBody(Request(loginPath));
            HttpWebResponse response2;
            var refused = PostBack(loginPath, page, new Dictionary<string, string> { { "UserNameBox", "admin" }, { "PasswordBox", "wrong" }, { "LoginButton", "Login" } }, out response2);
            Assert.Contains("Login failed.", refused);
            Assert.Empty(cookies.GetCookies(new Uri(baseUri)).Cast<Cookie>().Where(c => c.Name == ".MONOAUTH"));

            PostBack(loginPath, page, new Dictionary<string, string> { { "UserNameBox", "admin" }, { "PasswordBox", "Secret1!" }, { "LoginButton", "Login" } }, out response2);
            Assert.Equal("/Host", response2.Headers["Location"]);
            Assert.Contains("Signed in as admin.", ReadBody(Request("/Host")));

            // A one-time password user is asked for the code; only the right one lets in.
            cookies = new CookieContainer();
            page = ReadBody(Request(loginPath));
            var asked = PostBack(loginPath, page, new Dictionary<string, string> { { "UserNameBox", "tech" }, { "PasswordBox", "TechPw1" }, { "LoginButton", "Login" } }, out response2);
            Assert.Contains("Enter your one-time password.", asked);
            // The password stays for the code's step, but is neither in the page nor readable in its view state.
            var viewState = Regex.Match(asked, "id=\"__VIEWSTATE\" value=\"([^\"]+)\"").Groups[1].Value;
            Assert.DoesNotContain("TechPw1", asked + Encoding.UTF8.GetString(Convert.FromBase64String(viewState)));
            var wrong = PostBack(loginPath, asked, new Dictionary<string, string> { { "OneTimePasswordBox", "000000" }, { "LoginButton", "Login" } }, out response2);
            Assert.Contains("Wrong one-time password.", wrong);
            PostBack(loginPath, wrong, new Dictionary<string, string> { { "OneTimePasswordBox", GetTimeBasedCode(S.Extensions.ParseBase32String(key)) }, { "LoginButton", "Login" } }, out response2);
            Assert.Equal("/Host", response2.Headers["Location"]);

            // Signed in without the Administer permission: sent to log in as someone else.
            using (var response = Request("/Administration"))
                Assert.EndsWith("Reason=" + (int)S.LoginReason.PermissionsInsufficient, response.Headers["Location"]);

            // A code shorter than a hardware key's prefix is wrong, not an error.
            cookies = new CookieContainer();
            asked = PostBack(loginPath, ReadBody(Request(loginPath)), new Dictionary<string, string> { { "UserNameBox", "yubi" }, { "PasswordBox", "YubiPw1" }, { "LoginButton", "Login" } }, out response2);
            Assert.Contains("Wrong one-time password.", PostBack(loginPath, asked, new Dictionary<string, string> { { "OneTimePasswordBox", "123456" }, { "LoginButton", "Login" } }, out response2));
        }

        [Fact]
        public void BasicCredentialsAuthenticateAndChangePasswordChangesThem()
        {
            TestPaths.SetAppSetting(root, "IsSetup", "true");
            AddUser("admin", "Secret1!", null, "Administrator");
            AddUser("tech", "TechPw1", "goog:JBSWY3DPEHPK3PXP");
            StartWebServer();

            using (var response = Request("/Host", authorization: Basic("admin", "wrong")))
            {
                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
                Assert.StartsWith("Basic realm=", response.Headers["WWW-Authenticate"]);
            }

            // Basic credentials alone don't do for a one-time password user.
            using (var response = Request("/Host", authorization: Basic("tech", "TechPw1"), oneTimePassword: "000000"))
                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);

            var page = ReadBody(Request("/ChangePassword", authorization: Basic("admin", "Secret1!")));
            Assert.NotEmpty(cookies.GetCookies(new Uri(baseUri)).Cast<Cookie>().Where(c => c.Name == ".MONOAUTH"));

            const string prefix = "ChangePasswordControl$ChangePasswordContainerID$";
            HttpWebResponse response2;
            var changed = PostBack("/ChangePassword", page, new Dictionary<string, string> { { prefix + "CurrentPassword", "Secret1!" }, { prefix + "NewPassword", "Secret2!" }, { prefix + "ConfirmNewPassword", "Secret2!" }, { prefix + "ChangePasswordPushButton", "Change Password" } }, out response2);
            Assert.Contains("Your password has been changed!", changed);

            cookies = new CookieContainer();
            using (var response = Request("/Host", authorization: Basic("admin", "Secret1!")))
                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            using (var response = Request("/Host", authorization: Basic("admin", "Secret2!")))
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }
    }
}
