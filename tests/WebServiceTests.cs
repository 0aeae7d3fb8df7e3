using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Evdevo.BrisaRa.Tests
{
    /// <summary>
    /// `Server.exe interactive 5` (the Session Manager and the web server) over an install root
    /// set up with an administrator and a viewer that may see support session groups only; shared
    /// by the web service tests.
    /// </summary>
    public class WebServiceServer : IDisposable
    {
        public readonly string Root, BaseUri;
        readonly Process process;

        public WebServiceServer()
        {
            Root = TestPaths.CreateInstallRoot("webservice-");

            // The repository's web.config on free ports, with setup done.
            var ports = Enumerable.Range(0, 3).Select(i => new TcpListener(IPAddress.Loopback, 0)).ToList();
            ports.ForEach(l => l.Start());
            var configuration = File.ReadAllText(Path.Combine(Root, "web.config"))
                .Replace("key=\"IsSetup\" value=\"false\"", "key=\"IsSetup\" value=\"true\"");
            for (var i = 0; i < 3; i++)
                configuration = configuration.Replace("127.0.0.1:804" + i, "127.0.0.1:" + ((IPEndPoint)ports[i].LocalEndpoint).Port);
            ports.ForEach(l => l.Stop());
            File.WriteAllText(Path.Combine(Root, "web.config"), configuration);
            BaseUri = Regex.Match(configuration, "key=\"WebServerListenUri\" value=\"([^\"]*)/\"").Groups[1].Value;

            Directory.CreateDirectory(Path.Combine(Root, "App_Data"));
            File.WriteAllText(Path.Combine(Root, "App_Data", "User.xml"), "<Users>" + User("admin", "Administrator") + User("viewer", "Viewer") + "</Users>");
            File.WriteAllText(Path.Combine(Root, "App_Data", "Role.xml"),
                "<Roles xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" +
                "<Role><Name>Administrator</Name><PermissionEntries><PermissionEntry Name=\"ManageSessionGroups\" AccessControlType=\"Allow\" />" +
                "<PermissionEntry xsi:type=\"SessionPermissionEntry\" Name=\"ViewSessionGroup\" AccessControlType=\"Allow\" SessionGroupFilter=\"AllSessionGroups\" /></PermissionEntries></Role>" +
                "<Role><Name>Viewer</Name><PermissionEntries>" +
                "<PermissionEntry xsi:type=\"SessionPermissionEntry\" Name=\"ViewSessionGroup\" AccessControlType=\"Allow\" SessionGroupFilter=\"SupportSessionGroups\" /></PermissionEntries></Role>" +
                "</Roles>");

            process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "Bin", "Server.exe") + "\" interactive 5")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                WorkingDirectory = Root,
            });

            for (var i = 0; i < 120; i++)
            {
                try
                {
                    // Ready once the web server answers through the Session Manager.
                    using (var response = Request("GET", "/Service.ashx/GetSessionGroups", "admin", null))
                        if (response.StatusCode == HttpStatusCode.OK)
                            break;
                }
                catch (WebException)
                {
                }
                Thread.Sleep(1000);
            }
        }

        static string User(string name, string role)
        {
            var hash = Convert.ToBase64String(System.Security.Cryptography.SHA1.Create().ComputeHash(Encoding.Default.GetBytes("Secret1!")));
            return "<User><CreationDate>2026-01-01T00:00:00Z</CreationDate><IsApproved>true</IsApproved><Name>" + name + "</Name><PasswordHash>" + hash + "</PasswordHash><Roles><string>" + role + "</string></Roles></User>";
        }

        public HttpWebResponse Request(string method, string path, string user, string body, string origin = null)
        {
            return TestPaths.Send(BaseUri + path, null, null, request =>
            {
                request.Method = method;
                request.Timeout = 60000;
                if (user != null)
                    request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":Secret1!"));
                if (origin != null)
                    request.Headers["Origin"] = origin;
                if (body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(body);
                    request.ContentType = "application/json";
                    using (var stream = request.GetRequestStream())
                        stream.Write(bytes, 0, bytes.Length);
                }
            });
        }

        public void Dispose()
        {
            process.StandardInput.WriteLine();
            process.StandardInput.Close();
            if (!process.WaitForExit(20000))
                process.Kill();
            process.Dispose();
            Directory.Delete(Root, true);
        }
    }

    public class WebServiceTests : IClassFixture<WebServiceServer>
    {
        readonly WebServiceServer server;

        public WebServiceTests(WebServiceServer server)
        {
            this.server = server;
        }

        const string Groups = "[[{\"Name\":\"Support\",\"SessionType\":0,\"IncludeListedInvitations\":true},{\"Name\":\"Meetings\",\"SessionType\":1,\"IncludeCodeInvitations\":true}]]";

        string Call(string method, string path, string user, string body, out HttpStatusCode status, out string contentType)
        {
            using (var response = server.Request(method, path, user, body))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                status = response.StatusCode;
                contentType = response.ContentType;
                return reader.ReadToEnd();
            }
        }

        string Call(string path, string user, string body = null)
        {
            HttpStatusCode status;
            string contentType;
            return Call(body == null ? "GET" : "POST", path, user, body, out status, out contentType);
        }

        [Fact]
        public void GetSessionGroupsReturnsTheSessionManagersGroupsAsJsonAndJsonp()
        {
            HttpStatusCode status;
            string contentType;
            Assert.Equal("null", Call("POST", "/Service.ashx/SaveSessionGroups", "admin", Groups, out status, out contentType));
            Assert.Equal(HttpStatusCode.OK, status);

            var json = Call("GET", "/Service.ashx/GetSessionGroups", "admin", null, out status, out contentType);
            Assert.Equal("application/json", contentType);
            Assert.Matches("^\\[\\{.*\"Name\":\"Support\",\"SessionType\":0.*\"Name\":\"Meetings\",\"SessionType\":1.*\\}\\]$", json);

            Assert.Equal("app.onData(" + json + ");", Call("GET", "/Service.ashx/GetSessionGroups?callback=app.onData", "admin", null, out status, out contentType));
            Assert.Equal("text/javascript", contentType);
            // A callback that is not a dotted name gives plain JSON.
            Assert.Equal(json, Call("/Service.ashx/GetSessionGroups?callback=alert(1)//", "admin"));
        }

        [Fact]
        public void ArgumentsComeFromThePathOrAJsonArrayBody()
        {
            Call("/Service.ashx/SaveSessionGroups", "admin", Groups);

            Assert.Equal("[]", Call("/Service.ashx/GetSessionSummaries/Support", "admin"));
            Assert.Equal("[]", Call("/Service.ashx/GetSessionSummaries", "admin", "[\"Support\"]"));

            HttpStatusCode status;
            string contentType;
            Assert.Contains("\"Message\":\"Invalid argument syntax\"", Call("POST", "/Service.ashx/GetSessionSummaries", "admin", "{\"sessionGroupName\":\"Support\"}", out status, out contentType));
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Contains("\"Message\":\"Unable to convert arguments to corresponding parameter types\"", Call("/Service.ashx/WaitForChange/soon/1", "admin"));
        }

        [Fact]
        public void MethodsTheUserLacksPermissionForAnswer401AndUnknownMethodsAnError()
        {
            Call("/Service.ashx/SaveSessionGroups", "admin", Groups);

            HttpStatusCode status;
            string contentType;
            Assert.Equal("{\"Type\":\"SecurityException\",\"Message\":\"Needs permission.\",\"StackTrace\":null}", Call("GET", "/Service.ashx/GetSessionGroups", "viewer", null, out status, out contentType));
            Assert.Equal(HttpStatusCode.Unauthorized, status);

            // The viewer sees support groups only.
            Assert.Matches("^\\[\\{[^\\]]*\"Name\":\"Support\"[^\\]]*\\}\\]$", Call("/Service.ashx/GetSessionGroupSummaries", "viewer"));
            Assert.Equal("[]", Call("/Service.ashx/GetSessionSummaries/Support", "viewer"));
            Call("GET", "/Service.ashx/GetSessionSummaries/Meetings", "viewer", null, out status, out contentType);
            Assert.Equal(HttpStatusCode.Unauthorized, status);

            Assert.Equal("{\"Type\":\"ArgumentException\",\"Message\":\"Web method \\u0027Nope\\u0027 does not exist\",\"StackTrace\":null}", Call("GET", "/Service.ashx/Nope", "admin", null, out status, out contentType));
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Contains("Must specify web method", Call("/Service.ashx", "admin"));
            // A fault of the Session Manager comes back with its type.
            Assert.Contains("\"Type\":\"FaultException\\u003cSessionManagerFault\\u003e\",\"Message\":\"Invalid session groups.\"", Call("/Service.ashx/SaveSessionGroups", "admin", "[[{\"Name\":\"\"}]]"));
        }

        [Fact]
        public void OriginIsEchoedOnlyWhenTheFilterMatches()
        {
            using (var response = server.Request("GET", "/Service.ashx/GetSessionGroups", "admin", null, "http://localhost:3000"))
            {
                Assert.Equal("http://localhost:3000", response.Headers["Access-Control-Allow-Origin"]);
                Assert.Equal("true", response.Headers["Access-Control-Allow-Credentials"]);
            }
            using (var response = server.Request("GET", "/Service.ashx/GetSessionGroups", "admin", null, "http://www.example.com"))
                Assert.Null(response.Headers["Access-Control-Allow-Origin"]);
            // The browser's preflight comes without credentials.
            using (var response = server.Request("OPTIONS", "/Service.ashx/GetSessionGroups", null, null, "http://localhost:3000"))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("http://localhost:3000", response.Headers["Access-Control-Allow-Origin"]);
            }
        }

        [Fact]
        public async Task LongPollReturnsWhenASessionChangesAndAtItsTimeout()
        {
            var version = long.Parse(Call("/Service.ashx/WaitForChange/0/10000", "admin"));

            var stopwatch = Stopwatch.StartNew();
            Assert.Equal(version, long.Parse(Call("/Service.ashx/WaitForChange/" + version + "/1500", "admin")));
            Assert.InRange(stopwatch.ElapsedMilliseconds, 1400, 10000);

            var poll = Task.Run(() => Call("/Service.ashx/WaitForChange", "admin", "[" + version + ", null]"));
            await Task.Delay(1000);
            Assert.False(poll.IsCompleted);
            Call("/Service.ashx/SaveSessionGroups", "admin", Groups);
            Assert.Same(poll, await Task.WhenAny(poll, Task.Delay(10000)));
            Assert.True(long.Parse(await poll) > version);
        }

        [Fact]
        public void ScriptHasTheEnumsAndTheServiceProxies()
        {
            var script = Call("/Script.ashx", null);

            Assert.Contains("SessionType = {\"Support\":0,\"Meeting\":1,\"Access\":2};", script);
            Assert.Contains("SessionPermissions = {\"Join\":1,\"End\":2,", script);
            Assert.Contains("Service.GetSessionSummaries = function GetSessionSummaries(sessionGroupName, onSuccess, onFailure, userContext, userName, password) {", script);
            Assert.Contains("return invokeWebMethod('/Service.ashx', 'WaitForChange', [version, returnIfNoChangeAfterMilliseconds], onSuccess, onFailure, userContext, userName, password);", script);
            Assert.Contains("function invokeWebMethod(url, methodName, args, onSuccess, onFailure, userContext, userName, password) {", script);
        }

        [Fact]
        public void StyleSheetsAreProcessedAndServeTheirResources()
        {
            Directory.CreateDirectory(Path.Combine(server.Root, "Styles"));
            File.WriteAllText(Path.Combine(server.Root, "Styles", "Base.css"), "h1 { margin: 0; }");
            File.WriteAllBytes(Path.Combine(server.Root, "Styles", "small.gif"), Encoding.ASCII.GetBytes("GIF89a"));
            File.WriteAllBytes(Path.Combine(server.Root, "large.bin"), new byte[5000]);
            File.WriteAllText(Path.Combine(server.Root, "Styles", "Site.css"), string.Join("\n",
                "@import url(Base.css);",
                ".use { color: $color; @include box; margin: $undefined; }",
                "$color: #123456;",
                "$border: 1px solid $color;",
                "@mixin box {",
                "  border: $border;",
                "}",
                ".logo { background: @resource Icon16; }",
                ".small { background: url('small.gif'); }",
                ".large { background: url(../large.bin); }",
                ".outside { background: url(../../outside.png); }"));

            HttpStatusCode status;
            string contentType;
            var css = Call("GET", "/Styles/Site.css", null, null, out status, out contentType);

            Assert.Equal("text/css", contentType);
            Assert.StartsWith("h1 { margin: 0; }\n", css);
            // Variables and mixins are expanded wherever they are defined; an undefined one is dropped.
            Assert.Contains(".use { color: #123456; border: 1px solid #123456; margin: ; }", css);
            Assert.DoesNotContain("$", css);
            Assert.DoesNotContain("@mixin", css);
            Assert.Contains(".logo { background: url(data:image/png;base64,iVBORw0KGgo", css);
            Assert.Contains(".small { background: url(data:image/gif;base64,R0lGODlh); }", css);
            Assert.Contains(".large { background: url(/large.bin); }", css);
            Assert.Contains(".outside { background: url(../../outside.png); }", css);

            var png = server.Request("GET", "/Styles/Site.css?r=Icon16", null, null);
            Assert.Equal("image/png", png.ContentType);
            Assert.Equal(0x89, png.GetResponseStream().ReadByte());
            // Only resources the style sheet uses are served.
            using (var other = server.Request("GET", "/Styles/Site.css?r=Icon32", null, null))
                Assert.Equal(0, new StreamReader(other.GetResponseStream()).ReadToEnd().Length);
        }

        [Fact]
        public void FavIconIsAnIcoOfTheIconResources()
        {
            byte[] ico;
            using (var response = server.Request("GET", "/FavIcon.ashx?r=Icon", null, null))
            using (var memory = new MemoryStream())
            {
                Assert.Equal("image/vnd.microsoft.icon", response.ContentType);
                response.GetResponseStream().CopyTo(memory);
                ico = memory.ToArray();
            }

            var reader = new BinaryReader(new MemoryStream(ico));
            Assert.Equal(0, reader.ReadInt16());
            Assert.Equal(1, reader.ReadInt16());
            Assert.Equal(4, reader.ReadInt16());
            var end = 6 + 4 * 16;
            foreach (var size in new[] { 16, 32, 48, 64 })
            {
                Assert.Equal(size, reader.ReadByte());
                Assert.Equal(size, reader.ReadByte());
                reader.ReadBytes(6);
                var length = reader.ReadInt32();
                var offset = reader.ReadInt32();
                Assert.Equal(end, offset);
                Assert.Equal(0x89504E47, (uint)(ico[offset] << 24 | ico[offset + 1] << 16 | ico[offset + 2] << 8 | ico[offset + 3]));
                // The PNG's own width.
                Assert.Equal(size, ico[offset + 19]);
                end += length;
            }
            Assert.Equal(ico.Length, end);
        }
    }
}
