/*
 * Helpers shared by the custom actions: reading numbered installer properties, finding unused
 * numbered paths, walking and pruning directory trees, and sending log lines and dialogs through
 * the installer session. They touch no state of their own.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  public static class InstallerActionsExtensions
  {
    /// <summary>
    /// Tries prefix1 up to prefix9 in order and returns the first non-empty value. Lookup errors
    /// are ignored, and null is returned when all nine are empty.
    /// </summary>
    public static string GetFirstNumberedProperty(this Microsoft.Deployment.WindowsInstaller.Session session, String propertyPrefix)
    {
      for (var i = 1; i < 10; i++)
      {
        try
        {
          var value = session[propertyPrefix + i];
          if (!String.IsNullOrEmpty(value))
          {
            return value;
          }
        }
        catch
        {
        }
      }

      return null;
    }

    /// <summary>
    /// Counts up from 1 until the formatted name exists neither as a file nor as a folder. For
    /// example, with BrisaRaBackup.1 and .2 present it returns ...\BrisaRaBackup.3. The path is
    /// only returned, not created.
    /// </summary>
    public static string GetNumberedFileSystemEntry(String directoryPath, string nameFormat)
    {
      int i = 1;

      while (true)
      {
        var name = String.Format(nameFormat, i);

        var path = Path.Combine(directoryPath, name);

        if (!File.Exists(path) && !Directory.Exists(path))
        {
          return path;
        }

        i++;
      }
    }

    /// <summary>
    /// Lazily yields every file in the tree, recursing into subfolders before listing the files of
    /// the current folder.
    /// </summary>
    public static IEnumerable<String> GetAllFiles(this String directoryPath)
    {
      foreach (var subdirectoryPath in Directory.GetDirectories(directoryPath))
      {
        foreach (var entry in subdirectoryPath.GetAllFiles())
        {
          yield return entry;
        }
      }

      foreach (var filePath in Directory.GetFiles(directoryPath))
      {
        yield return filePath;
      }
    }

    /// <summary>
    /// Children are handled first, so a folder emptied by deleting its subfolders can itself be
    /// removed. The starting folder is deleted too if it ends up empty.
    /// </summary>
    public static void DeleteEmptyDirectories(this String directoryPath)
    {
      foreach (var childDirectoryPath in Directory.GetDirectories(directoryPath))
      {
        childDirectoryPath.DeleteEmptyDirectories();
      }

      if (Directory.GetFileSystemEntries(directoryPath).Length == 0)
      {
        Directory.Delete(directoryPath);
      }
    }

    public static void LogInstallerMessage(this Microsoft.Deployment.WindowsInstaller.Session session, String format, params Object[] args)
    {
      using (var record = new Record())
      {
        record.FormatString = String.Format(format, args);

        session.Message(InstallMessage.Info, record);
      }
    }

    public static DialogResult ShowInstallerMessageBox(this Microsoft.Deployment.WindowsInstaller.Session session, Object message, MessageBoxIcon icon, MessageBoxButtons buttons)
    {
      using (var record = new Record())
      {
        record.FormatString = message.ToString();

        // The icon and button values are OR-ed into the user message type, as the installer's
        // message call accepts Windows message-box flags. The returned button code is read as a
        // DialogResult.
        return (DialogResult)session.Message(InstallMessage.User | (InstallMessage)icon | (InstallMessage)buttons, record);
      }
    }
  }
}
