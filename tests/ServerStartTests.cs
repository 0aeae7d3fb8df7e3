extern alias Server;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Server::Evdevo.BrisaRa;
using Xunit;

namespace Evdevo.BrisaRa.Tests
{
    /// <summary>
    /// The server's tasks, each run as a person runs them: mono on Bin/Server.exe of an install root
    /// that holds the repository's web.config and a copy of Bin.
    /// </summary>
    public class ServerStartTests : IDisposable
    {
        readonly string root;

        public ServerStartTests()
        {
            root = TestPaths.CreateInstallRoot("server-");
            RepositoryRoot = TestPaths.RepositoryRoot;
        }

        string RepositoryRoot { get; set; }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        string RunServer(string input, IDictionary<string, string> environment, out int exitCode, params string[] args)
        {
            return Run("mono", input, environment, out exitCode, new[] { Path.Combine(root, "Bin", "Server.exe") }.Concat(args).ToArray());
        }

        string Run(string fileName, string input, IDictionary<string, string> environment, out int exitCode, params string[] args)
        {
            var startInfo = new ProcessStartInfo(fileName, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = root,
            };
            foreach (var variable in environment ?? new Dictionary<string, string>())
                startInfo.EnvironmentVariables[variable.Key] = variable.Value;

            using (var process = Process.Start(startInfo))
            {
                process.StandardInput.Write(input ?? string.Empty);
                process.StandardInput.Close();
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000), "server did not exit");
                exitCode = process.ExitCode;
                return output + error.Result;
            }
        }

        /// <summary>
        /// The session manager's endpoint moves to a free port, so the services started here do not
        /// meet another test's.
        /// </summary>
        void MoveSessionManagerToFreePort()
        {
            var path = Path.Combine(root, "web.config");
            File.WriteAllText(path, File.ReadAllText(path).Replace("127.0.0.1:8042", "127.0.0.1:" + TestPaths.GetFreeLoopbackPort()));
        }

        string ReadEventLog(string eventLogDirectory)
        {
            return Directory.Exists(eventLogDirectory)
                ? string.Concat(Directory.GetFiles(eventLogDirectory, "*", SearchOption.AllDirectories).Select(f => Encoding.UTF8.GetString(File.ReadAllBytes(f))))
                : string.Empty;
        }

        [Fact]
        public void CheckLicenseFailsUnsignedLicenceAndMalformedVersion()
        {
            int exitCode;

            // No licence file: there is no licence that fails.
            RunServer(null, null, out exitCode, "checklicense", "4.2");
            Assert.Equal(0, exitCode);

            var licenseFilePath = Path.Combine(root, "App_Data", "License.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(licenseFilePath));
            File.WriteAllText(licenseFilePath,
                "<Licenses xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'><LicenseEnvelope>" +
                "<Contents xsi:type='SitePurchasedLicense' LicenseID='L-1' Licensee='Example' Version='4.2.0.0' />" +
                "<Signature>AAECAw==</Signature></LicenseEnvelope></Licenses>");
            RunServer(null, null, out exitCode, "checklicense", "4.2");
            Assert.Equal(1, exitCode);

            var output = RunServer(null, null, out exitCode, "checklicense", "4.x");
            Assert.NotEqual(0, exitCode);
            Assert.Contains("FormatException", output);
        }

        [Fact]
        public void ResXToPropertiesEscapesAndReplacesOutput()
        {
            var resXFilePath = Path.Combine(root, "in.resx");
            var propertiesFilePath = Path.Combine(root, "out.properties");
            File.WriteAllText(resXFilePath,
                "<root><resheader name='resmimetype'><value>text/microsoft-resx</value></resheader>" +
                "<resheader name='reader'><value>System.Resources.ResXResourceReader, System.Windows.Forms</value></resheader>" +
                "<resheader name='writer'><value>System.Resources.ResXResourceWriter, System.Windows.Forms</value></resheader>" +
                "<data name='Greeting' xml:space='preserve'><value>Hello, w\u00f6rld</value></data>" +
                "<data name='Key with=colon:' xml:space='preserve'><value> two\nlines\\ #!</value></data>" +
                "<data name='Picture' type='System.Byte[], mscorlib' mimetype='application/x-microsoft.net.object.bytearray.base64'><value>AQI=</value></data></root>");
            File.WriteAllText(propertiesFilePath, new string('x', 500));

            int exitCode;
            var output = RunServer(null, null, out exitCode, "resx2properties", resXFilePath, propertiesFilePath);

            Assert.True(exitCode == 0, output);
            Assert.Equal("Greeting=Hello, w\\u00F6rld\nKey\\ with\\=colon\\:=\\ two\\nlines\\\\ #!\n", File.ReadAllText(propertiesFilePath));
        }

        [Fact]
        public void LaunchOpensConfiguredPageWhenCheckerUnreachable()
        {
            // The outside accessibility checker named in the code is asked through a proxy on a
            // closed loopback port, so the request fails here without leaving the machine.
            int exitCode;
            var output = RunServer(null, new Dictionary<string, string> { { "http_proxy", "http://127.0.0.1:9" } }, out exitCode, "launch", "Host");

            Assert.Equal(0, exitCode);
            Assert.Equal("http://127.0.0.1:8040/Host", output.Trim());

            // Without an addressable URI, a wildcard listen address gives the default host name.
            TestPaths.SetAppSetting(root, "WebServerAddressableUri", "");
            TestPaths.SetAppSetting(root, "WebServerListenUri", "http://+:8040/");
            output = RunServer(null, new Dictionary<string, string> { { "http_proxy", "http://127.0.0.1:9" } }, out exitCode, "launch", "guest");
            Assert.Equal("http://localhost:8040/Guest", output.Trim());
        }

        [Fact]
        public void NetworkForwardingTestAsksRouterForForward()
        {
            var port = TestPaths.GetFreeLoopbackPort();
            var logFilePath = Path.Combine(root, "router.log");
            TestPaths.SetAppSetting(root, "RouterDescriptionUri", "http://127.0.0.1:" + port + "/rootDesc.xml");

            var router = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" {1} \"{2}\"", Path.Combine(RepositoryRoot, "stubs", "upnp-router", "upnp_router.py"), port, logFilePath)) { UseShellExecute = false });
            try
            {
                for (int attempt = 0; attempt < 100 && !IsListening(port); attempt++)
                    Thread.Sleep(100);

                int exitCode;
                RunServer("\n", null, out exitCode, "networkforwardingtest");

                Assert.Equal(0, exitCode);
                Assert.Contains("AddPortMapping NewRemoteHost= NewExternalPort=500 NewProtocol=TCP NewInternalPort=500 NewInternalClient=127.0.0.1 NewEnabled=1 NewPortMappingDescription=BrisaRa Test", File.ReadAllText(logFilePath));
            }
            finally
            {
                router.Kill();
            }
        }

        [Fact]
        public void InteractiveStartsSelectedServiceAndSignalsWaitingProcess()
        {
            var eventLogDirectory = Path.Combine(root, "eventlog");
            MoveSessionManagerToFreePort();
            using (var waitingProcess = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            {
                int exitCode;
                RunServer("\n", new Dictionary<string, string> { { "MONO_EVENTLOG_TYPE", "local:" + eventLogDirectory } }, out exitCode, "interactive", "1", waitingProcess.Id.ToString(), "15");

                Assert.Equal(0, exitCode);
                Assert.True(waitingProcess.WaitForExit(10000), "not signalled");
            }

            var eventLog = ReadEventLog(eventLogDirectory);
            Assert.Contains("Source: BrisaRa Session Manager\n", eventLog);
            Assert.Contains("Successfully started service.", eventLog);
            Assert.DoesNotContain("BrisaRa Relay", eventLog);
        }

        [Fact]
        public void InteractiveEndsAfterItsLineOnceTheRelayHadASession()
        {
            MoveSessionManagerToFreePort();
            var relayPort = TestPaths.GetFreeLoopbackPort();
            TestPaths.SetAppSetting(root, "RelayListenUri", "tcp://127.0.0.1:" + relayPort + "/");
            var publicKey = new RSACryptoServiceProvider();
            publicKey.ImportCspBlob(Convert.FromBase64String(Regex.Match(File.ReadAllText(Path.Combine(root, "web.config")), "key=\"AsymmetricKey\" value=\"([^\"]+)\"").Groups[1].Value));

            using (var server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(root, "Bin", "Server.exe") + "\" interactive 3") { UseShellExecute = false, RedirectStandardInput = true, WorkingDirectory = root }))
                try
                {
                    for (int attempt = 0; attempt < 600 && !IsListening(relayPort); attempt++)
                        Thread.Sleep(100);
                    using (var guest = new RelayClient(relayPort))
                    {
                        guest.Send(new CreateSessionMessage2 { SessionID = Guid.NewGuid(), ProcessType = ProcessType.Guest, Tag = "PC-01", Host = "pc01", EncryptedEncryptionKey = publicKey.Encrypt(new byte[16], false) });
                        guest.Receive<ConnectionWaitingMessage>();
                    }

                    server.StandardInput.WriteLine();
                    Assert.True(server.WaitForExit(15000), "server did not exit");
                    Assert.Equal(0, server.ExitCode);
                }
                finally
                {
                    if (!server.HasExited)
                        server.Kill();
                }
        }

        [Fact]
        public void ServiceStartUnderMonoServiceTakesInstance()
        {
            var eventLogDirectory = Path.Combine(root, "eventlog");
            MoveSessionManagerToFreePort();
            var lockFilePath = Path.Combine(root, "service.lock");
            var startInfo = new ProcessStartInfo("mono-service", string.Format("--no-daemon \"-l:{0}\" \"-d:{1}\" Bin/Server.exe instance Second", lockFilePath, root)) { UseShellExecute = false };
            startInfo.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLogDirectory;

            using (var service = Process.Start(startInfo))
            {
                for (int attempt = 0; attempt < 600 && !ReadEventLog(eventLogDirectory).Contains("started service."); attempt++)
                    Thread.Sleep(100);

                int exitCode;
                Run("sh", null, null, out exitCode, "-c", "kill " + File.ReadAllText(lockFilePath).Trim());
                Assert.True(service.WaitForExit(30000), "service did not stop");
            }

            var eventLog = ReadEventLog(eventLogDirectory);
            Assert.Contains("Source: BrisaRa Session Manager (Second)", eventLog);
            Assert.Contains("Successfully started service.", eventLog);
            Assert.Contains("Stopped service.", eventLog);
        }

        static bool IsListening(int port)
        {
            try
            {
                using (var client = new TcpClient())
                    client.Connect(IPAddress.Loopback, port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
