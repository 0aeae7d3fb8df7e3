/*
 * Custom actions for upgrading an existing install: they check licenses against the new version,
 * recover the old install location, back up configuration and changed files, restore the
 * upgradeable ones, and report what remains. The backup path is chosen and stored in
 * BACKUPLOCATION by BackupFiles. The restore and alert actions read it back from CustomActionData,
 * so they must run after the backup. Files that are restored are moved out of the backup, so
 * AlertBackupFiles lists only files that were not put back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;

namespace Evdevo.BrisaRa
{
  public static class InstallerActions
  {
    [CustomAction]
    public static ActionResult CheckLicense(Microsoft.Deployment.WindowsInstaller.Session session)
    {
      // The bin folder of the old install holds the old service executable, which performs the
      // license check.
      var installLocationBin = session["OLD_INSTALLLOCATION_BIN"];
      var serviceExePath = Path.Combine(installLocationBin, "Evdevo.BrisaRa.Service.exe");
      var arguments = String.Format("checklicense {0}", session["ProductVersion"]);
      try
      {
        // Blocks the install until the old service exits. An exit code of 0 means every license is
        // valid for the given ProductVersion.
        var process = Process.Start(serviceExePath, arguments);
        process.WaitForExit();

        if (process.ExitCode == 0)
        {
          return ActionResult.Success;
        }

        // A non-zero exit leaves the choice to the user: Yes continues, and No returns UserExit,
        // which cancels the install.
        if (
          MessageBox.Show(
            "One or more of your licenses are not valid with the new version you are attempting to install. This could be due to an old trial license or other invalid license remaining in your license list. It could also be due to your licenses being too old for this version of the product. Licenses are only valid for versions of BrisaRa released within one year of the license issue date.\r\n\r\nWe recommend you review your license list on the Administration page to fix the issue.\r\n\r\nIf you would like to continue the upgrade, please be aware you cannot rollback to the current version without uninstalling, which will clear your customizations.\r\n\r\n Would you like to continue?",
            "Continue", MessageBoxButtons.YesNo) == DialogResult.Yes)
        {
          return ActionResult.Success;
        }

        return ActionResult.UserExit;
      }
      catch
      {
        // Reached when the process can't be started or waited on, for example when the executable
        // is missing. The user is again asked whether to continue.
        if (
          MessageBox.Show(
            "BrisaRa was unable to confirm that your installed licenses will be valid with the new version. Continue?",
            "Continue", MessageBoxButtons.YesNo) == DialogResult.Yes)
        {
          return ActionResult.Success;
        }

        return ActionResult.UserExit;
      }
    }

    [CustomAction]
    public static ActionResult SetInstallLocationFromOld(Microsoft.Deployment.WindowsInstaller.Session session)
    {
      var installLocationBin = session["OLD_INSTALLLOCATION_BIN"];

      // INSTALLLOCATION becomes the parent of the bin folder, for example C:\Apps\BrisaRa\Bin
      // gives C:\Apps\BrisaRa.
      session["INSTALLLOCATION"] = new DirectoryInfo(installLocationBin).Parent.FullName;

      return ActionResult.Success;
    }

    [CustomAction]
    public static ActionResult BackupConfiguration(Microsoft.Deployment.WindowsInstaller.Session session)
    {
      var installLocation = session["INSTALLLOCATION"];

      var filePath = Path.Combine(installLocation, "web.config");
      // Copies the old web.config into the temp folder as a spare copy. This always returns
      // Success, even if the copy fails.
      TryBackupConfigurationFile(filePath);

      return ActionResult.Success;
    }

    static void TryBackupConfigurationFile(String filePath)
    {
      try
      {
        var temporaryDirectoryPath = Path.GetTempPath();

        var fileName = Path.GetFileName(filePath);

        // Picks the first unused name such as web.config.1, web.config.2, and so on, so earlier
        // copies are never overwritten.
        var tempFilePath = InstallerActionsExtensions.GetNumberedFileSystemEntry(temporaryDirectoryPath, fileName + ".{0}");

        File.Copy(filePath, tempFilePath);
      }
      catch
      {
        // Let it go
      }
    }

    [CustomAction]
    public static ActionResult BackupFiles(Microsoft.Deployment.WindowsInstaller.Session session)
    {
      var installLocation = session["INSTALLLOCATION"];

      var commonApplicationDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
      // The first free BrisaRaBackup.N under ProgramData is chosen. It is stored in
      // BACKUPLOCATION before copying, so later steps know the path even if nothing was copied.
      var backupLocation = InstallerActionsExtensions.GetNumberedFileSystemEntry(commonApplicationDataFolderPath, "BrisaRaBackup.{0}");

      session["BACKUPLOCATION"] = backupLocation;

      try
      {
        var installLocationInfo = new DirectoryInfo(installLocation);
        if (installLocationInfo.Exists)
        {
          BackupDirectoryContentsIfApplicable(installLocation, backupLocation, installLocationInfo);
        }

        return ActionResult.Success;
      }
      catch (Exception ex)
      {
        // Any failure during the copy aborts the upgrade, because the message states that
        // upgrading can't proceed without this backup.
        var message = String.Format("An error occurred while backing up files: {0}\r\n\r\nBrisaRa attempted to backup files from '{1}' to '{2}'.\r\n\r\nThe error is most likely due to security. You may have files in your installation directory that the current user account cannot access. You can also have issues writing the files to the backup location.\r\n\r\nThis backup is necessary to preserve your configuration and any customizations you have made to the product. We cannot upgrade the product until this works.\r\n\r\nIf you want to entirely discard your current installation, please uninstall and ensure your target directory is empty before reinstalling.", ex, installLocation, backupLocation);

        MessageBox.Show(message);

        return ActionResult.Failure;
      }
    }

    /// <summary>
    /// Walks the tree depth first and copies chosen files into the same relative paths under the
    /// backup folder. A directory with an excluded name is skipped together with its whole subtree.
    /// This includes the starting directory, so if the install folder itself has such a name,
    /// nothing is copied.
    /// </summary>
    static void BackupDirectoryContentsIfApplicable(String sourceBasePath, String destinationBasePath, DirectoryInfo directory)
    {
      if (ShouldBackupDirectory(directory.Name))
      {
        foreach (var subdirectory in directory.GetDirectories())
        {
          BackupDirectoryContentsIfApplicable(sourceBasePath, destinationBasePath, subdirectory);
        }

        foreach (var file in directory.GetFiles())
        {
          // Files in the always list are copied unconditionally. Other files are copied only if
          // their last write time differs from their creation time, which is treated as a sign of
          // local edits, and only if they aren't excluded. File.Copy doesn't overwrite, which
          // holds because the backup folder is new and unused.
          if (ShouldAlwaysBackupFile(file.Name) || (file.CreationTimeUtc != file.LastWriteTimeUtc && ShouldEverBackupFile(file.Name)))
          {
            var relativePath = Extensions.GetRelativePath(sourceBasePath, file.FullName);
            var destinationPath = Path.Combine(destinationBasePath, relativePath);
            var destinationDirectoryPath = Path.GetDirectoryName(destinationPath);
            destinationDirectoryPath.EnsureDirectoryExists();

            File.Copy(file.FullName, destinationPath);
          }
        }
      }
    }

    /// <summary>
    /// Names are matched exactly and case-sensitively. These are the configuration files that
    /// RestoreUpgradeableBackupFiles puts back.
    /// </summary>
    static bool ShouldAlwaysBackupFile(String fileName)
    {
      switch (fileName)
      {
        case "web.config":
        case "SessionGroup.xml":
        case "Role.xml":
        case "SessionEventTrigger.xml":
        case "Default.resx":
        case "Evdevo.BrisaRa.Client.resx":
          return true;
      }

      return false;
    }

    /// <summary>
    /// Excludes session databases, Override .resx files, and the license, user and extension
    /// configuration files, so edits to them don't trigger a backup. The always list is checked
    /// first and takes priority over this one.
    /// </summary>
    static bool ShouldEverBackupFile(String fileName)
    {
      if (fileName.StartsWith("Session.db"))
      {
        return false;
      }

      if (fileName.Contains("Override") && fileName.EndsWith(".resx"))
      {
        return false;
      }

      switch (fileName)
      {
        case "License.xml":
        case "User.xml":
        case "ExtensionConfiguration.xml":
          return false;
      }

      return true;
    }

    static bool ShouldBackupDirectory(String directoryName)
    {
      switch (directoryName)
      {
        case "Session":
        case "Toolbox":
        case "App_Extensions":
          return false;
      }

      return true;
    }

    [CustomAction]
    public static ActionResult RestoreUpgradeableBackupFiles(Microsoft.Deployment.WindowsInstaller.Session session)
    {
      // CustomActionData must be "backup|install|previousVersion", because a deferred action sees
      // only this property. Fewer than three parts throws here.
      var backupLocation = session["CustomActionData"].Split('|')[0];
      var installLocation = session["CustomActionData"].Split('|')[1];
      var previousVersion = session["CustomActionData"].Split('|')[2];

      TryRestoreBackupFile(backupLocation, installLocation, "web.config");
      TryRestoreBackupFile(backupLocation, installLocation, "App_Data\\SessionGroup.xml");
      TryRestoreBackupFile(backupLocation, installLocation, "App_Data\\Role.xml");
      TryRestoreBackupFile(backupLocation, installLocation, "App_Data\\SessionEventTrigger.xml");

      // Only an upgrade from 4.4 also maps the old logo images and the old resource files to the
      // new Override resource paths.
      if (previousVersion == "4.4")
      {
        TryRestoreBackupFile(backupLocation, installLocation, "Images\\Logo.png");
        TryRestoreBackupFile(backupLocation, installLocation, "Images\\LogoIcon.png");

        // The same source feeds two destinations. It is copied first (deleteSourceFile false) and
        // then moved by the next call. In the reverse order, the second call would find no source.
        TryRestoreBackupFile(backupLocation, installLocation, "App_GlobalResources\\Default.resx", "App_WebResources\\Web.Override.resx", false);
        TryRestoreBackupFile(backupLocation, installLocation, "App_GlobalResources\\Default.resx", "App_WebResources\\Web.Override.en-US.resx");

        TryRestoreBackupFile(backupLocation, installLocation, "App_ClientConfig\\Evdevo.BrisaRa.Client.resx", "App_ClientConfig\\Client.Override.resx", false);
        TryRestoreBackupFile(backupLocation, installLocation, "App_ClientConfig\\Evdevo.BrisaRa.Client.resx", "App_ClientConfig\\Client.Override.en-US.resx");
      }

      // Removes the folders that moving restored files left empty. A backup with nothing left is
      // deleted entirely.
      if (Directory.Exists(backupLocation))
      {
        backupLocation.DeleteEmptyDirectories();
      }

      return ActionResult.Success;
    }

    /// <summary>
    /// Backslash paths are turned into the platform separator. Nothing happens if the backup has no
    /// such file. The destination is deleted first because File.Move and File.Copy fail when the
    /// target exists. Every error, such as a missing destination folder, is swallowed.
    /// </summary>
    static void TryRestoreBackupFile(String sourceBasePath, String destinationBasePath, String relativePath, String overrideDestinationRelativePath = null, Boolean deleteSourceFile = true)
    {
      try
      {
        var sourcePath = Path.Combine(sourceBasePath, relativePath.Replace('\\', Path.DirectorySeparatorChar));
        var destinationPath = Path.Combine(destinationBasePath, (overrideDestinationRelativePath ?? relativePath).Replace('\\', Path.DirectorySeparatorChar));

        if (File.Exists(sourcePath))
        {
          File.Delete(destinationPath);

          if (deleteSourceFile)
          {
            File.Move(sourcePath, destinationPath);
          }
          else
          {
            File.Copy(sourcePath, destinationPath);
          }
        }
      }
      catch
      {
      }
    }

    [CustomAction]
    public static ActionResult AlertBackupFiles(Microsoft.Deployment.WindowsInstaller.Session session)
    {
      var backupLocation = session["CustomActionData"];

      if (Directory.Exists(backupLocation))
      {
        // Paths are listed one per line, with subfolder contents coming before the files of each
        // folder.
        var backupFilePaths = backupLocation.GetAllFiles();

        var messageText = new StringBuilder("BrisaRa detected you have modified certain files that are not upgradable. These files have been backed up for you to access:");

        foreach (var backupFilePath in backupFilePaths)
        {
          messageText.AppendLine();
          messageText.Append(backupFilePath);
        }

        session.ShowInstallerMessageBox(messageText, MessageBoxIcon.Information, MessageBoxButtons.OK);
      }

      return ActionResult.Success;
    }
  }
}
