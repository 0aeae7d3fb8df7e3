/*
 * Works out the launch arguments that the installed client service will run with, then writes them
 * back to the SERVICE_ARGUMENTS property. Arguments are read from the ImagePath of an existing
 * Windows service: first the one named by the previous product, otherwise the one named by
 * SERVICE_NAME. The SERVICE_ARGUMENTS property is then merged over them, so its keys win. The
 * private overloads share one NameValueCollection that each source overwrites key by key. Registry
 * and parsing errors are logged and skipped rather than failing the install.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  public static class ClientInstallerActions
  {
    [CustomAction]
    public static ActionResult FixupServiceArguments(Microsoft.Deployment.WindowsInstaller.Session session)
    {
      var clientLaunchParametersCollection = new NameValueCollection();

      // Reads the first non-empty OLD_PRODUCT_1 to OLD_PRODUCT_9 property, which holds the code of
      // an earlier product found on the machine.
      var oldProductCode = session.GetFirstNumberedProperty("OLD_PRODUCT_");
      if (oldProductCode != null)
      {
        InstallerActionsExtensions.LogInstallerMessage(session, "Found old product code: {0}", oldProductCode);

        // Looks the old product up for the Everyone SID in all user contexts. Its product name is
        // then used as a service name whose ImagePath arguments are merged.
        ProductInstallation
          .GetProducts(oldProductCode, "s-1-1-0", UserContexts.All)
          .TrySafeNav(ps => ps.FirstOrDefault())
          .SafeNav(y => y.ProductName)
          .SafeDo(y => TryOverwriteClientLaunchParameters(session, clientLaunchParametersCollection, y));
      }

      // Falls back to the service named by SERVICE_NAME only when the old product gave no
      // arguments at all.
      if (clientLaunchParametersCollection.Count == 0)
      {
        TryOverwriteClientLaunchParameters(session, clientLaunchParametersCollection, session["SERVICE_NAME"]);
      }

      // Taken before SERVICE_ARGUMENTS is merged, so this is true only when no existing service
      // supplied arguments; only then is a fresh SessionID issued below.
      var shouldGenerateNewClientLaunchParameters = clientLaunchParametersCollection.Count == 0;

      TryOverwriteClientLaunchParameters(session, session["SERVICE_ARGUMENTS"], clientLaunchParametersCollection);

      if (clientLaunchParametersCollection.Count == 0)
      {
        session.LogInstallerMessage("Could not find any service arguments");

        return ActionResult.Success;
      }

      var clientLaunchParameters = new ClientLaunchParameters();
      ClientLaunchParameters.CopyFromParameters(clientLaunchParameters, clientLaunchParametersCollection);

      // The session type is forced to Access whatever the merged sources contained.
      clientLaunchParameters.SessionType = SessionType.Access;

      if (shouldGenerateNewClientLaunchParameters)
      {
        clientLaunchParameters.SessionID = Guid.NewGuid();
      }

      // Without a host and an encryption key the client could not connect, so the install is
      // stopped with an error dialog.
      if (clientLaunchParameters.Host == null || clientLaunchParameters.EncryptionKey == null)
      {
        session.ShowInstallerMessageBox("This install has incomplete information to connect. If you originally deployed under group policy, this installer package must be also deployed under group policy.", MessageBoxIcon.Error, MessageBoxButtons.OK);

        return ActionResult.Failure;
      }

      session["SERVICE_ARGUMENTS"] = ClientLaunchParameters.ToQueryString(clientLaunchParameters);

      return ActionResult.Success;
    }

    /// <summary>
    /// Opens HKLM\SYSTEM\CurrentControlSet\Services\&lt;name&gt;, splits its ImagePath on
    /// whitespace, strips quotes and merges every token that starts with "?". For example, an
    /// ImagePath of `"C:\x\svc.exe" "?a=1&amp;b=2"` yields the token ?a=1&amp;b=2. A missing key
    /// does nothing, and any exception is logged and ignored.
    /// </summary>
    static void TryOverwriteClientLaunchParameters(Microsoft.Deployment.WindowsInstaller.Session session, NameValueCollection nameValueCollection, String oldServiceName)
    {
      try
      {
        using (var hostKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + oldServiceName))
        {
          if (hostKey != null)
          {
            var imagePath = (String)hostKey.GetValue("ImagePath", String.Empty);
            session.LogInstallerMessage("Found old image path: {0}", imagePath);

            var parameters = imagePath.Split();

            foreach (var parameter in parameters)
            {
              var sourceString = parameter.Trim('"');

              if (sourceString.StartsWith("?"))
              {
                TryOverwriteClientLaunchParameters(session, sourceString, nameValueCollection);
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        session.LogInstallerMessage("Unable to get arguments from service '{0}' (ignoring): {1}", oldServiceName, ex.Message);
      }
    }

    /// <summary>
    /// Decodes a query string and, for each key in it, removes every earlier value of that key from
    /// the destination before adding the new ones. Later sources therefore replace whole keys,
    /// while keys they don't mention are kept.
    /// </summary>
    static void TryOverwriteClientLaunchParameters(Microsoft.Deployment.WindowsInstaller.Session session, String sourceString, NameValueCollection destination)
    {
      try
      {
        var nameValueCollection = sourceString.DecodeQueryString();

        if (nameValueCollection != null)
        {
          foreach (var key in nameValueCollection.AllKeys)
          {
            var values = nameValueCollection.GetValues(key);

            session.LogInstallerMessage("Setting new values for {0}: {1}", key, String.Join(", ", values));

            destination.Remove(key);

            foreach (var value in values)
            {
              destination.Add(key, value);
            }
          }
        }
      }
      catch (Exception ex)
      {
        session.LogInstallerMessage("Unable to merge arguments from '{0}' (ignoring): {1}", sourceString, ex.Message);
      }
    }
  }
}
