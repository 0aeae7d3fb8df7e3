extern alias Installer;

using System;
using System.IO;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;
using InstallerActions = Installer::Evdevo.BrisaRa.InstallerActions;
using ClientInstallerActions = Installer::Evdevo.BrisaRa.ClientInstallerActions;
using ClientLaunchParameters = Installer::Evdevo.BrisaRa.ClientLaunchParameters;
using SessionType = Installer::Evdevo.BrisaRa.SessionType;

namespace Evdevo.BrisaRa.Tests
{
    /// <summary>
    /// The installers' custom actions, called as Windows Installer calls them, on the stand-in session.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        readonly string installPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "BrisaRa")).FullName;
        string backupPath;

        public void Dispose()
        {
            Directory.Delete(Path.GetDirectoryName(installPath), true);
            if (backupPath != null && Directory.Exists(backupPath))
                Directory.Delete(backupPath, true);
        }

        /// <summary>
        /// A file changed after it was installed has a last write time other than its creation time.
        /// </summary>
        void WriteFile(string relativePath, string text = "old", bool changedAfterInstall = false)
        {
            var path = Path.Combine(installPath, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            if (changedAfterInstall)
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(1));
        }

        string[] BackupFiles()
        {
            var session = new Session();
            session["INSTALLLOCATION"] = installPath;
            Assert.Equal(ActionResult.Success, InstallerActions.BackupFiles(session));
            backupPath = session["BACKUPLOCATION"];

            return Directory.GetFiles(backupPath, "*", SearchOption.AllDirectories).Select(p => p.Substring(backupPath.Length + 1).Replace('\\', '/')).OrderBy(p => p, StringComparer.Ordinal).ToArray();
        }

        ActionResult Restore(string previousVersion)
        {
            var session = new Session();
            session["CustomActionData"] = backupPath + "|" + installPath + "|" + previousVersion;
            return InstallerActions.RestoreUpgradeableBackupFiles(session);
        }

        [Fact]
        public void UpgradeBacksUpRestoresConfigurationAndReportsTheRest()
        {
            WriteFile("web.config");
            WriteFile("App_Data/Role.xml");
            WriteFile("Host.aspx", changedAfterInstall: true);

            Assert.Equal(new[] { "App_Data/Role.xml", "Host.aspx", "web.config" }, BackupFiles());

            WriteFile("web.config", "new");
            WriteFile("App_Data/Role.xml", "new");
            WriteFile("Host.aspx", "new");
            Assert.Equal(ActionResult.Success, Restore("5.0"));

            Assert.Equal("old", File.ReadAllText(Path.Combine(installPath, "web.config")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(installPath, "App_Data", "Role.xml")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(installPath, "Host.aspx")));

            var session = new Session();
            session["CustomActionData"] = backupPath;
            Assert.Equal(ActionResult.Success, InstallerActions.AlertBackupFiles(session));
            var message = Assert.Single(session.Messages);
            Assert.EndsWith(Path.Combine(backupPath, "Host.aspx"), message.Value);
        }

        [Fact]
        public void BackupSkipsUnchangedNeverBackedUpFilesAndExcludedFolders()
        {
            WriteFile("Default.aspx");
            WriteFile("App_Data/User.xml", changedAfterInstall: true);
            WriteFile("App_Data/License.xml", changedAfterInstall: true);
            WriteFile("App_Data/Session.db-journal", changedAfterInstall: true);
            WriteFile("App_WebResources/Web.Override.resx", changedAfterInstall: true);
            WriteFile("App_WebResources/Web.resx", changedAfterInstall: true);
            WriteFile("Session/web.config");
            WriteFile("App_Extensions/x/Role.xml");
            WriteFile("Toolbox/Tool.exe", changedAfterInstall: true);

            Assert.Equal(new[] { "App_WebResources/Web.resx" }, BackupFiles());
        }

        [Fact]
        public void RestoreFrom44MapsOldResourcesOntoOverridesAndPrunesTheBackup()
        {
            WriteFile("App_GlobalResources/Default.resx");
            WriteFile("App_ClientConfig/Evdevo.BrisaRa.Client.resx");
            BackupFiles();
            Directory.CreateDirectory(Path.Combine(installPath, "App_WebResources"));

            Assert.Equal(ActionResult.Success, Restore("5.0"));
            Assert.True(File.Exists(Path.Combine(backupPath, "App_GlobalResources", "Default.resx")));
            Assert.False(File.Exists(Path.Combine(installPath, "App_WebResources", "Web.Override.resx")));

            Assert.Equal(ActionResult.Success, Restore("4.4"));
            foreach (var name in new[] { "App_WebResources/Web.Override.resx", "App_WebResources/Web.Override.en-US.resx", "App_ClientConfig/Client.Override.resx", "App_ClientConfig/Client.Override.en-US.resx" })
                Assert.Equal("old", File.ReadAllText(Path.Combine(installPath, name)));
            Assert.False(Directory.Exists(backupPath));
        }

        [Fact]
        public void BackupConfigurationKeepsEarlierCopies()
        {
            WriteFile("web.config", "first");
            var session = new Session();
            session["INSTALLLOCATION"] = installPath;
            var before = Directory.GetFiles(Path.GetTempPath(), "web.config.*");
            try
            {
                InstallerActions.BackupConfiguration(session);
                WriteFile("web.config", "second");
                InstallerActions.BackupConfiguration(session);

                var copies = Directory.GetFiles(Path.GetTempPath(), "web.config.*").Except(before).Select(File.ReadAllText).OrderBy(t => t).ToArray();
                Assert.Equal(new[] { "first", "second" }, copies);
            }
            finally
            {
                foreach (var path in Directory.GetFiles(Path.GetTempPath(), "web.config.*").Except(before))
                    File.Delete(path);
            }
        }

        [Fact]
        public void SetInstallLocationFromOldTakesTheParentOfTheOldBin()
        {
            var session = new Session();
            session["OLD_INSTALLLOCATION_BIN"] = Path.Combine(installPath, "Bin");
            Assert.Equal(ActionResult.Success, InstallerActions.SetInstallLocationFromOld(session));
            Assert.Equal(installPath, session["INSTALLLOCATION"]);
        }

        [Fact]
        public void FixupServiceArgumentsMakesAnAccessSessionOrFailsWithoutHostAndKey()
        {
            var session = new Session();
            session["SERVICE_ARGUMENTS"] = "?Host=127.0.0.1&EncryptionKey=" + Uri.EscapeDataString(Convert.ToBase64String(new byte[] { 1, 2, 3 })) + "&SessionType=Support";
            Assert.Equal(ActionResult.Success, ClientInstallerActions.FixupServiceArguments(session));

            var clientLaunchParameters = ClientLaunchParameters.FromQueryString(session["SERVICE_ARGUMENTS"]);
            Assert.Equal("127.0.0.1", clientLaunchParameters.Host);
            Assert.Equal(new byte[] { 1, 2, 3 }, clientLaunchParameters.EncryptionKey);
            Assert.Equal(SessionType.Access, clientLaunchParameters.SessionType);
            Assert.NotEqual(Guid.Empty, clientLaunchParameters.SessionID);

            session = new Session();
            session["SERVICE_ARGUMENTS"] = "?Host=127.0.0.1";
            Assert.Equal(ActionResult.Failure, ClientInstallerActions.FixupServiceArguments(session));
            Assert.Equal(InstallMessage.User, (InstallMessage)((int)session.Messages.Last().Key & 0x7F000000));
        }
    }
}
