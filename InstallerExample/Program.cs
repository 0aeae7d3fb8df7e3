// Does Windows Installer's part for the custom actions of 005: it makes an older installation under
// a work folder, sets the install properties on a stand-in session, calls each action and prints its
// result, the properties it set and the messages it sent. Message boxes the actions show themselves
// are answered as a user would (No to "continue?"), so run it under a display (xvfb-run -a).
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using InstallerActions = Evdevo.BrisaRa.InstallerActions;
using ClientInstallerActions = Evdevo.BrisaRa.ClientInstallerActions;

static class Program
{
    static int Main(string[] args)
    {
        // The example works in a new folder of its own under the one given (or the temp folder).
        var workPath = Directory.CreateDirectory(Path.Combine(Path.GetFullPath(args.Length > 0 ? args[0] : Path.GetTempPath()), "InstallerExample-" + Path.GetRandomFileName())).FullName;

        // The machine's registry is the example's own.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(workPath, "Registry"));

        // An older installation: configuration, data, a changed and an unchanged page, and files
        // never backed up. Its Bin holds no service program unless one is named, so its licences
        // can't be confirmed; none holds a licence.
        var installPath = Path.Combine(workPath, "BrisaRa");
        WriteFile(installPath, "web.config", "<configuration><appSettings><add key=\"WebServerListenUri\" value=\"http://127.0.0.1:8040/\" /></appSettings></configuration>");
        WriteFile(installPath, "App_Data/SessionGroup.xml", "<SessionGroups>old</SessionGroups>");
        WriteFile(installPath, "App_Data/Role.xml", "<Roles>old</Roles>");
        WriteFile(installPath, "App_Data/SessionEventTrigger.xml", "<Triggers>old</Triggers>");
        WriteFile(installPath, "App_Data/User.xml", "<Users>old</Users>", true);
        WriteFile(installPath, "App_Data/Session.db", "data", true);
        WriteFile(installPath, "App_GlobalResources/Default.resx", "<root>old texts</root>");
        WriteFile(installPath, "Images/Logo.png", "changed logo", true);
        WriteFile(installPath, "Images/LogoIcon.png", "installed icon");
        WriteFile(installPath, "Host.aspx", "changed page", true);
        WriteFile(installPath, "Toolbox/Tool.exe", "tool", true);
        Directory.CreateDirectory(Path.Combine(installPath, "Bin"));
        var oldBinPath = args.Length > 1 ? Path.GetFullPath(args[1]) : Path.Combine(installPath, "Bin");

        var session = new Session();
        session["OLD_INSTALLLOCATION_BIN"] = oldBinPath;
        session["ProductVersion"] = "5.0.0.0";
        var checkLicenseResult = Run("CheckLicense", session, InstallerActions.CheckLicense);

        session = new Session();
        session["OLD_INSTALLLOCATION_BIN"] = Path.Combine(installPath, "Bin");
        Run("SetInstallLocationFromOld", session, InstallerActions.SetInstallLocationFromOld, "INSTALLLOCATION");
        var installLocation = session["INSTALLLOCATION"];

        session = new Session();
        session["INSTALLLOCATION"] = installLocation;
        var temporaryFilePaths = Directory.GetFiles(Path.GetTempPath());
        Run("BackupConfiguration", session, InstallerActions.BackupConfiguration);
        // The copy is made in the machine's temp folder: the example shows it and removes it.
        foreach (var filePath in Directory.GetFiles(Path.GetTempPath()).Except(temporaryFilePaths))
        {
            Console.WriteLine("  file " + filePath + ": " + File.ReadAllText(filePath));
            File.Delete(filePath);
        }

        session = new Session();
        session["INSTALLLOCATION"] = installLocation;
        Run("BackupFiles", session, InstallerActions.BackupFiles, "BACKUPLOCATION");
        var backupLocation = session["BACKUPLOCATION"];
        PrintFiles(backupLocation);

        // The upgrade lays down the new version's files over the old ones.
        foreach (var relativePath in new[] { "web.config", "App_Data/SessionGroup.xml", "App_Data/Role.xml", "App_Data/SessionEventTrigger.xml", "Images/Logo.png", "Host.aspx" })
            WriteFile(installPath, relativePath, "new version");
        Directory.CreateDirectory(Path.Combine(installPath, "App_WebResources"));
        Directory.CreateDirectory(Path.Combine(installPath, "App_ClientConfig"));

        session = new Session();
        session["CustomActionData"] = backupLocation + "|" + installLocation + "|4.4";
        Run("RestoreUpgradeableBackupFiles", session, InstallerActions.RestoreUpgradeableBackupFiles);
        foreach (var relativePath in new[] { "web.config", "App_Data/SessionGroup.xml", "Images/Logo.png", "App_WebResources/Web.Override.resx", "App_WebResources/Web.Override.en-US.resx", "Host.aspx" })
            Console.WriteLine("  " + relativePath + ": " + File.ReadAllText(Path.Combine(installPath, relativePath)));

        session = new Session();
        session["CustomActionData"] = backupLocation;
        Run("AlertBackupFiles", session, InstallerActions.AlertBackupFiles);

        // The backup folder is under the machine's common application data: the example removes it.
        if (Directory.Exists(backupLocation))
            Directory.Delete(backupLocation, true);

        // The client's installer: an older client product whose service was started with launch
        // parameters, and a new install that passes only a new host.
        var oldProductCode = "{6F0B9A3C-8D1E-4C52-9E3A-2B7D4A1C0E11}";
        ProductInstallation.Install(new ProductInstallation(oldProductCode) { ProductName = "BrisaRa Client (1a2b3c)" });
        using (var serviceKey = Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Services\\BrisaRa Client (1a2b3c)"))
            serviceKey.SetValue("ImagePath", "\"C:\\Program Files\\BrisaRa Client (1a2b3c)\\Evdevo.BrisaRa.Client.exe\" \"?Host=localhost&EncryptionKey=" + Uri.EscapeDataString(Convert.ToBase64String(Guid.NewGuid().ToByteArray())) + "&SessionID=0b6d1c2e-5f3a-4e7b-8c9d-1a2b3c4d5e6f&SessionType=Support&ProcessType=Guest\"");

        session = new Session();
        session["OLD_PRODUCT_1"] = oldProductCode;
        session["SERVICE_NAME"] = "BrisaRa Client (4d5e6f)";
        session["SERVICE_ARGUMENTS"] = "?Host=127.0.0.1";
        Run("FixupServiceArguments", session, ClientInstallerActions.FixupServiceArguments, "SERVICE_ARGUMENTS");

        return checkLicenseResult == ActionResult.UserExit ? 0 : 1;
    }

    static ActionResult Run(string actionName, Session session, Func<Session, ActionResult> action, params string[] propertiesSet)
    {
        Console.WriteLine("== " + actionName);

        ActionResult result;
        using (var timer = new Timer { Interval = 500 })
        {
            timer.Tick += (sender, e) => AnswerMessageBoxes(DialogResult.No);
            timer.Start();

            result = action(session);
        }

        Console.WriteLine("result: " + result);
        foreach (var property in propertiesSet)
            Console.WriteLine("  " + property + " = " + session[property]);
        foreach (var message in session.Messages)
            Console.WriteLine("  message (" + (((int)message.Key & 0x7F000000) == (int)InstallMessage.User ? "User" : message.Key.ToString()) + "): " + message.Value);

        return result;
    }

    /// <summary>
    /// The user: answers every open message box.
    /// </summary>
    static void AnswerMessageBoxes(DialogResult answer)
    {
        foreach (var form in Application.OpenForms.Cast<Form>().ToList())
        {
            Console.WriteLine("  message box \"" + form.Text + "\" answered " + answer);
            form.DialogResult = answer;
        }
    }

    static void WriteFile(string basePath, string relativePath, string text, bool changedAfterInstall = false)
    {
        var path = Path.Combine(basePath, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);

        // A file changed after it was installed has a last write time other than its creation
        // time; on this system that shows when the write time is ahead of the file's status time.
        if (changedAfterInstall)
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(1));
    }

    static void PrintFiles(string directoryPath)
    {
        foreach (var filePath in Directory.GetFiles(directoryPath, "*", SearchOption.AllDirectories).OrderBy(p => p))
            Console.WriteLine("  file " + filePath);
    }
}
