extern alias Server;

using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;
using S = Server::Evdevo.BrisaRa;

namespace Evdevo.BrisaRa.Tests
{
    /// <summary>
    /// Small client files of the right formats, as the handlers find them in Bin.
    /// </summary>
    static class ClientFiles
    {
        /// <summary>
        /// A PE file: DOS header pointing at the PE header, a COFF header with one section, an
        /// optional header of 0xE0 bytes and the section's raw data at 0x200 (0x200 bytes).
        /// </summary>
        public static byte[] CreateExe()
        {
            var bytes = new byte[0x400];
            bytes[0] = (byte)'M';
            bytes[1] = (byte)'Z';
            BitConverter.GetBytes(0x40).CopyTo(bytes, 0x3C);
            Encoding.ASCII.GetBytes("PE\0\0").CopyTo(bytes, 0x40);
            BitConverter.GetBytes((ushort)0x14C).CopyTo(bytes, 0x44);
            BitConverter.GetBytes((ushort)1).CopyTo(bytes, 0x46);
            BitConverter.GetBytes((ushort)0xE0).CopyTo(bytes, 0x54);
            var section = 0x40 + 24 + 0xE0;
            Encoding.ASCII.GetBytes(".text").CopyTo(bytes, section);
            BitConverter.GetBytes(0x200).CopyTo(bytes, section + 16);
            BitConverter.GetBytes(0x200).CopyTo(bytes, section + 20);
            for (var i = 0x200; i < 0x400; i++)
                bytes[i] = 0xCC;
            return bytes;
        }

        public static byte[] CreateZip(params Tuple<string, string, int>[] entries)
        {
            var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                foreach (var entry in entries)
                {
                    var archiveEntry = archive.CreateEntry(entry.Item1);
                    archiveEntry.ExternalAttributes = entry.Item3;
                    using (var writer = new StreamWriter(archiveEntry.Open()))
                        writer.Write(entry.Item2);
                }
            return stream.ToArray();
        }

        public static ZipArchive ReadZip(byte[] bytes)
        {
            return new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        }

        public static string ReadEntry(this ZipArchive archive, string name)
        {
            using (var reader = new StreamReader(archive.GetEntry(name).Open(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>The payload trailer: kind, length, "BRPL".</summary>
        public static byte[] ReadPayload(byte[] exe, out int kind)
        {
            Assert.Equal("BRPL", Encoding.ASCII.GetString(exe, exe.Length - 4, 4));
            var length = BitConverter.ToInt32(exe, exe.Length - 8);
            kind = BitConverter.ToInt32(exe, exe.Length - 12);
            return exe.Skip(exe.Length - 12 - length).Take(length).ToArray();
        }
    }

    /// <summary>
    /// The web server as the program starts it over an install root with the repository's
    /// web.config, a copy of Bin with small client files, and a client configuration.
    /// </summary>
    public class DownloadServerFixture : IDisposable
    {
        public readonly string Root, BaseUri;
        public static readonly byte[] Icon16 = { 0x89, (byte)'P', (byte)'N', (byte)'G', 16 }, Icon32 = { 0x89, (byte)'P', (byte)'N', (byte)'G', 32 }, Icon48 = { 0x89, (byte)'P', (byte)'N', (byte)'G', 48 }, Icon256 = { 0x89, (byte)'P', (byte)'N', (byte)'G', 0 };
        readonly S.WebServerAppDomainService service;

        public DownloadServerFixture()
        {
            Root = TestPaths.CreateInstallRoot("downloads-");
            var bin = Path.Combine(Root, "Bin");

            File.WriteAllText(Path.Combine(bin, "Evdevo.BrisaRa.Client.application"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><assembly xmlns=\"urn:schemas-microsoft-com:asm.v1\" manifestVersion=\"1.0\"><assemblyIdentity name=\"Evdevo.BrisaRa.Client.application\" version=\"1.0.0.0\" /></assembly>");
            File.WriteAllBytes(Path.Combine(bin, "Evdevo.BrisaRa.Client.exe"), ClientFiles.CreateExe());
            File.WriteAllBytes(Path.Combine(bin, "Evdevo.BrisaRa.ClientBootstrap.exe"), ClientFiles.CreateExe());
            File.WriteAllBytes(Path.Combine(bin, "Evdevo.BrisaRa.ClientSetup.exe"), ClientFiles.CreateExe());
            File.WriteAllBytes(Path.Combine(bin, "Evdevo.BrisaRa.Core.jar"), ClientFiles.CreateZip(Tuple.Create("META-INF/MANIFEST.MF", "Manifest-Version: 1.0\n", 0)));
            File.WriteAllBytes(Path.Combine(bin, "Evdevo.BrisaRa.Client.zip"), ClientFiles.CreateZip(
                Tuple.Create("BrisaRa.app/Contents/MacOS/BrisaRa", "#!/bin/sh\n", 0x81ED << 16),
                Tuple.Create("BrisaRa.app/Contents/Info.plist", "<plist />", 0)));
            new XDocument(new XElement("Database",
                new XElement("SummaryInformation", new XElement("Property", new XAttribute("Id", 9), "{00000000-0000-0000-0000-000000000001}")),
                new XElement("Table", new XAttribute("Name", "Property"), new XAttribute("PrimaryKey", "Property"),
                    new[] { "ProductName", "SERVICE_ARGUMENTS", "PUBLIC_KEY", "ALLUSERS" }.Select(p => new XElement("Row", new XElement("Property", p), new XElement("Value", "1"))))))
                .Save(Path.Combine(bin, "Evdevo.BrisaRa.ClientSetup.msi"));

            Directory.CreateDirectory(Path.Combine(Root, "App_ClientConfig"));
            using (var writer = new ResXResourceWriter(Path.Combine(Root, "App_ClientConfig", "Client.Override.resx")))
            {
                writer.AddResource("ApplicationTitle", "Remote \"Help\"/Desk");
                writer.AddResource("ApplicationIcon16", Icon16);
                writer.AddResource("ApplicationIcon32", Icon32);
                writer.AddResource("ApplicationIcon48", Icon48);
                writer.AddResource("ApplicationIcon256", Icon256);
                writer.AddResource("ShareNobodyText", "Nobody=none");
            }

            BaseUri = "http://127.0.0.1:" + TestPaths.GetFreeLoopbackPort() + "/";
            foreach (var key in new[] { "WebServerListenUri", "WebServerAddressableUri" })
                TestPaths.SetAppSetting(Root, key, BaseUri);

            service = new S.WebServerAppDomainService("BrisaRa Download Test", null, Root, null);
            service.StartService();
        }

        public void Dispose()
        {
            service.StopService();
            Directory.Delete(Root, true);
        }

        public HttpWebResponse Request(string path)
        {
            var request = (HttpWebRequest)WebRequest.Create(BaseUri + path);
            request.Timeout = 120000;
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return (HttpWebResponse)ex.Response;
            }
        }

        public byte[] GetBytes(string path, out HttpWebResponse response)
        {
            response = Request(path);
            if (response.StatusCode != HttpStatusCode.OK)
                Assert.Fail(path + ": " + response.StatusCode + " " + new StreamReader(response.GetResponseStream()).ReadToEnd());
            var bytes = new MemoryStream();
            using (var stream = response.GetResponseStream())
                stream.CopyTo(bytes);
            return bytes.ToArray();
        }

        public string GetString(string path, out HttpWebResponse response)
        {
            return Encoding.UTF8.GetString(GetBytes(path, out response));
        }
    }

    /// <summary>
    /// The client downloads over HTTP on loopback, registered in web.config.
    /// </summary>
    public class DownloadHandlerTests : IClassFixture<DownloadServerFixture>
    {
        const string Query = "?Host=127.0.0.1&SessionID=0b5d0c6e-1c3e-4c8e-9d7a-2f0a3c1b4d5e&SessionType=Support&ProcessType=Guest";
        readonly DownloadServerFixture server;

        public DownloadHandlerTests(DownloadServerFixture server)
        {
            this.server = server;
        }

        /// <summary>Name and base64 comment pairs after the manifest.</summary>
        static string[][] GetAttachmentComments(string body)
        {
            var comments = Regex.Matches(body, "<!--(.*?)-->").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            return Enumerable.Range(0, comments.Count / 2).Select(i => new[] { comments[2 * i], comments[2 * i + 1] }).ToArray();
        }

        [Fact]
        public void ClickOnceManifestComesWithTheClientConfigurationAsResources()
        {
            HttpWebResponse response;
            foreach (var path in new[] { "Bin/Evdevo.BrisaRa.Client.application", "Bin/Evdevo.BrisaRa.application" + Query })
            {
                var body = server.GetString(path, out response);
                Assert.Equal("application/x-ms-application", response.ContentType.Split(';')[0]);
                Assert.StartsWith(File.ReadAllText(Path.Combine(server.Root, "Bin", "Evdevo.BrisaRa.Client.application")), body);

                var attachment = Assert.Single(GetAttachmentComments(body));
                Assert.Equal("Resources.Override.resources", attachment[0]);
                using (var reader = new ResourceReader(new MemoryStream(Convert.FromBase64String(attachment[1]))))
                    Assert.Equal("Nobody=none", reader.Cast<DictionaryEntry>().Single(e => (string)e.Key == "ShareNobodyText").Value);
            }
        }

        [Fact]
        public void ExecutablesComeWithTheLaunchUrlInTheirPayload()
        {
            foreach (var baseName in new[] { "Evdevo.BrisaRa.Client", "Evdevo.BrisaRa.ClientBootstrap" })
            {
                HttpWebResponse response;
                var exe = server.GetBytes("Bin/" + baseName + ".exe" + Query, out response);
                Assert.Equal("inline; filename=\"" + baseName + ".exe\"", response.Headers["Content-Disposition"]);
                Assert.Equal(ClientFiles.CreateExe(), exe.Take(0x400).ToArray());

                int kind;
                var url = Encoding.UTF8.GetString(ClientFiles.ReadPayload(exe, out kind));
                Assert.Equal(S.ExeFile.UrlPayloadKind, kind);
                Assert.Equal(server.BaseUri + "Bin/Evdevo.BrisaRa.application" + Query, url);
            }
        }

        [Fact]
        public void WebStartDescriptorsListJarsPropertiesAndIcons()
        {
            HttpWebResponse response;
            var direct = XDocument.Parse(server.GetString("Bin/Evdevo.BrisaRa.Client.jnlp" + Query, out response)).Root;
            Assert.Equal("application/x-java-jnlp-file", response.ContentType.Split(';')[0]);
            Assert.Equal(server.BaseUri + "Bin/", (string)direct.Attribute("codebase"));
            Assert.Equal("Remote \"Help\"/Desk", (string)direct.Element("information").Element("title"));
            Assert.Equal(Query, (string)direct.Element("application-desc").Element("argument"));
            Assert.Equal(new[] { "Evdevo.BrisaRa.Client.jar", "Evdevo.BrisaRa.Core.jar" }, direct.Element("resources").Elements("jar").Select(j => (string)j.Attribute("href")));
            Assert.Empty(direct.Element("resources").Elements("nativelib"));
            var properties = direct.Element("resources").Elements("property").ToDictionary(p => (string)p.Attribute("name"), p => (string)p.Attribute("value"));
            Assert.Equal("ShareNobodyText=Nobody=none\n", Encoding.GetEncoding("ISO-8859-1").GetString(Convert.FromBase64String(properties["jnlp.file://0/Resources.Override.properties"])).Split(new[] { "\n" }, StringSplitOptions.None).Where(l => l.StartsWith("ShareNobodyText")).Single() + "\n");
            Assert.DoesNotContain("jnlp.file://0/Resources.Override.resources", properties.Keys);

            var iconUrl = (string)direct.Element("information").Elements("icon").First().Attribute("href");
            Assert.Equal(server.BaseUri + "ClientIcon.png?Key=ApplicationIcon48", iconUrl);
            Assert.Equal(DownloadServerFixture.Icon48, server.GetBytes(iconUrl.Substring(server.BaseUri.Length), out response));
            Assert.Equal("image/png", response.ContentType);

            var bootstrap = XDocument.Parse(server.GetString("Bin/Evdevo.BrisaRa.ClientBootstrap.jnlp" + Query, out response)).Root;
            Assert.Equal(3, bootstrap.Element("resources").Elements("jar").Count());
            Assert.Equal("Evdevo.BrisaRa.Client.exe.jar", (string)bootstrap.Element("resources").Element("nativelib").Attribute("href"));
            Assert.Equal(new[] { "jnlp.file://0/Resources.Override.properties", "jnlp.file://0/Resources.Override.resources" }, bootstrap.Element("resources").Elements("property").Select(p => (string)p.Attribute("name")).Where(n => n.Contains("file://")).OrderBy(n => n));
        }

        [Fact]
        public void JarComesWithItsVersionHeader()
        {
            HttpWebResponse response;
            var jar = server.GetBytes("Bin/Evdevo.BrisaRa.Core.jar", out response);
            Assert.Equal("4.4.7175.5302", response.Headers["x-java-jnlp-version-id"]);
            Assert.Equal("application/java-archive", response.ContentType);
            Assert.Equal(File.ReadAllBytes(Path.Combine(server.Root, "Bin", "Evdevo.BrisaRa.Core.jar")), jar);
        }

        [Fact]
        public void MacBundleIsRenamedToTheTitleWithParametersIconAndAttachments()
        {
            HttpWebResponse response;
            using (var bundle = ClientFiles.ReadZip(server.GetBytes("Bin/Evdevo.BrisaRa.Client.zip" + Query, out response)))
            {
                const string app = "Remote \"Help\"_Desk.app/";
                Assert.Equal(new[] { "Contents/Info.plist", "Contents/MacOS/BrisaRa", "Contents/Resources/ClientLaunchParameters.txt", "Contents/Resources/Icon.icns", "Contents/Resources/Resources.Override.properties", "Contents/Resources/en.lproj/InfoPlist.strings" }.Select(n => app + n), bundle.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
                Assert.Equal(0x81ED << 16, bundle.GetEntry(app + "Contents/MacOS/BrisaRa").ExternalAttributes);
                Assert.Equal(Query, bundle.ReadEntry(app + "Contents/Resources/ClientLaunchParameters.txt"));

                var strings = new MemoryStream();
                using (var stream = bundle.GetEntry(app + "Contents/Resources/en.lproj/InfoPlist.strings").Open())
                    stream.CopyTo(strings);
                Assert.Equal("\uFEFF\"CFBundleName\" = \"Remote \\\"Help\\\"/Desk\";", Encoding.Unicode.GetString(strings.ToArray()));

                var icns = new MemoryStream();
                using (var stream = bundle.GetEntry(app + "Contents/Resources/Icon.icns").Open())
                    stream.CopyTo(icns);
                var expected = new MemoryStream();
                expected.Write(Encoding.ASCII.GetBytes("icns"), 0, 4);
                expected.Write(new byte[] { 0, 0, 0, 8 + 3 * 13 }, 0, 4);
                foreach (var icon in new[] { Tuple.Create("icp4", DownloadServerFixture.Icon16), Tuple.Create("icp5", DownloadServerFixture.Icon32), Tuple.Create("ic08", DownloadServerFixture.Icon256) })
                {
                    expected.Write(Encoding.ASCII.GetBytes(icon.Item1), 0, 4);
                    expected.Write(new byte[] { 0, 0, 0, 13 }, 0, 4);
                    expected.Write(icon.Item2, 0, icon.Item2.Length);
                }
                Assert.Equal(expected.ToArray(), icns.ToArray());
            }
        }

        [Fact]
        public void InstallerHandlerBuildsThePackageAndItsSetupProgram()
        {
            HttpWebResponse response;
            var msi = XDocument.Load(new MemoryStream(server.GetBytes("Bin/Evdevo.BrisaRa.ClientSetup.msi" + Query, out response)));
            Assert.Equal("application/x-msi", response.ContentType);
            var properties = msi.Root.Element("Table").Elements("Row").ToDictionary(r => (string)r.Element("Property"), r => (string)r.Element("Value"));
            Assert.Equal("Remote \"Help\"/Desk", properties["ProductName"]);
            Assert.Equal(S.ClientLaunchParameters.ToQueryString(S.ClientLaunchParameters.FromQueryString(Query)), properties["SERVICE_ARGUMENTS"]);
            Assert.Equal("1", properties["ALLUSERS"]);
            Assert.Equal(276, Convert.FromBase64String(properties["PUBLIC_KEY"]).Length);
            var packageCode = (string)msi.Root.Element("SummaryInformation").Element("Property");
            Assert.Matches("^\\{[0-9A-F-]{36}\\}$", packageCode);
            Assert.NotEqual("{00000000-0000-0000-0000-000000000001}", packageCode);

            var exe = server.GetBytes("Bin/Evdevo.BrisaRa.ClientSetup.exe" + Query, out response);
            Assert.Equal("application/octet-stream", response.ContentType);
            int kind;
            var payload = XDocument.Load(new MemoryStream(ClientFiles.ReadPayload(exe, out kind)));
            Assert.Equal(S.ExeFile.WindowsInstallerPayloadKind, kind);
            Assert.Equal(properties["SERVICE_ARGUMENTS"], payload.Root.Element("Table").Elements("Row").Single(r => (string)r.Element("Property") == "SERVICE_ARGUMENTS").Element("Value").Value);
            // The package in the repository's Bin is left as it was.
            Assert.Equal("1", XDocument.Load(Path.Combine(server.Root, "Bin", "Evdevo.BrisaRa.ClientSetup.msi")).Root.Element("Table").Elements("Row").First().Element("Value").Value);
        }
    }

    /// <summary>
    /// The payload and zip rules the downloads rest on.
    /// </summary>
    public class DownloadFileTests
    {
        [Fact]
        public void PayloadReplacesTheOnePastTheImage()
        {
            var first = new MemoryStream();
            var exeFile = new S.ExeFile(new MemoryStream(ClientFiles.CreateExe()));
            exeFile.SetUrlPayload("http://127.0.0.1/first-and-longer");
            exeFile.Save(first);

            var second = new MemoryStream();
            exeFile = new S.ExeFile(new MemoryStream(first.ToArray()));
            exeFile.SetWindowsInstallerPayload(true, new byte[] { 1, 2, 3 });
            exeFile.Save(second);

            int kind;
            Assert.Equal(new byte[] { 1, 2, 3 }, ClientFiles.ReadPayload(second.ToArray(), out kind));
            Assert.Equal(S.ExeFile.SilentWindowsInstallerPayloadKind, kind);
            Assert.Equal(0x400 + 3 + 12, second.Length);
        }

        [Fact]
        public void PayloadNeedsAnExecutable()
        {
            Assert.Throws<InvalidDataException>(() => new S.ExeFile(new MemoryStream(Encoding.ASCII.GetBytes("MZ not an executable, only text that starts like one....................."))));
            var truncated = ClientFiles.CreateExe().Take(0x300).ToArray();
            Assert.Throws<InvalidDataException>(() => new S.ExeFile(new MemoryStream(truncated)));
        }

        [Fact]
        public void InstallerTransformerRefusesAFileThatIsNoPackage()
        {
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "no package");
                Assert.ThrowsAny<Exception>(() => new S.WindowsInstallerTransformer(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ZipAddReplacesSameNameAndRenameReachesEveryEntry()
        {
            var zipFile = new S.ZipFile(new MemoryStream(ClientFiles.CreateZip(
                Tuple.Create("BrisaRa.app/Contents/Info.plist", "template", 0),
                Tuple.Create("Other/BrisaRa.app/readme", "other", 0))));
            zipFile.AddFile("BrisaRa.app/Contents/Info.plist", Encoding.UTF8.GetBytes("added"));
            zipFile.AddFileUncompressed("BrisaRa.app/Contents/Java/Core.jar", Encoding.UTF8.GetBytes("jar"));
            zipFile.ReplaceFileNames("BrisaRa.app/", "Title.app/");

            var saved = new MemoryStream();
            zipFile.Save(saved);
            using (var archive = ClientFiles.ReadZip(saved.ToArray()))
            {
                Assert.Equal(new[] { "Other/Title.app/readme", "Title.app/Contents/Info.plist", "Title.app/Contents/Java/Core.jar" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
                Assert.Equal("added", archive.ReadEntry("Title.app/Contents/Info.plist"));
                Assert.Equal("jar", archive.ReadEntry("Title.app/Contents/Java/Core.jar"));
            }
        }
    }
}
