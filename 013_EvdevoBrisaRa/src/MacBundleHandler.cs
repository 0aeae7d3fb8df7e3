/*
 * Serves a macOS application bundle as a zip download. The requested file is opened as a template
 * archive. The two client jars, an icon set built from configured PNGs and a generated Info.plist
 * are added to it, and then every entry is renamed after the application title. The plist points
 * the Java launcher at the client's main class, passes the options from GetJvmOptions, registers
 * the relay URL scheme and hands the request's query string to the client as its only argument.
 * Everything is built in memory and written to the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using System.Xml.Linq;

namespace Evdevo.BrisaRa
{
  public class MacBundleHandler : LaunchHandler
  {
    public override void ProcessRequest(HttpContext context)
    {
      // Both jars are read from the site's Bin folder on every request; a missing file throws
      // before anything is written to the response.
      byte[] coreJarFileBytes = File.ReadAllBytes(context.Request.MapPath("~/Bin/Evdevo.BrisaRa.Core.jar"));
      byte[] clientJarFileBytes = File.ReadAllBytes(context.Request.MapPath("~/Bin/Evdevo.BrisaRa.Client.jar"));
      // The icon set gets PNG images for sizes 16, 32 and 256, each taken from client
      // configuration.
      IcnsFile iconImageFile = new IcnsFile();
      iconImageFile.AddPngIcon(16, ClientConfig.GetItem<byte[]>("ApplicationIcon16"));
      iconImageFile.AddPngIcon(32, ClientConfig.GetItem<byte[]>("ApplicationIcon32"));
      iconImageFile.AddPngIcon(256, ClientConfig.GetItem<byte[]>("ApplicationIcon256"));
      byte[] iconImageFileBytes = iconImageFile.Save();
      string title = ServerExtensions.GetApplicationTitleClient();
      // The raw query string, including its leading '?' when present, becomes the client's only
      // JVM argument.
      string relayUrl = context.Request.Url.Query;
      ClientLaunchParameters.FromQueryString(relayUrl);
      // Keys and values alternate inside each dict, as plist requires. The short version string
      // keeps the first two parts of the full version, so 3.3.4664.4891 gives 3.3.
      byte[] plistFileBytes = ServerExtensions.SaveXDocument(new XDocument(
        new XElement("plist",
          new XAttribute("version", "1.0"),
          new XElement("dict",
            new XElement("key", "CFBundleName"),
            new XElement("string", title),
            new XElement("key", "CFBundleExecutable"),
            new XElement("string", "BrisaRa"),
            new XElement("key", "CFBundleIconFile"),
            new XElement("string", "Icon.icns"),
            new XElement("key", "CFBundleIdentifier"),
            new XElement("string", "com.evvetec.brisara.client"),
            new XElement("key", "CFBundleInfoDictionaryVersion"),
            new XElement("string", "6.0"),
            new XElement("key", "CFBundleShortVersionString"),
            new XElement("string", new Version("3.3.4664.4891").ToString(2)),
            new XElement("key", "CFBundleVersion"),
            new XElement("string", "3.3.4664.4891"),
            new XElement("key", "CFBundleSignature"),
            new XElement("string", "????"),
            new XElement("key", "CFBundleURLTypes"),
            new XElement("array",
              new XElement("dict",
                new XElement("key", "CFBundleURLName"),
                new XElement("string", "Evdevo.BrisaRa.RelayUrl"),
                new XElement("key", "CFBundleTypeRole"),
                new XElement("string", "Viewer"),
                new XElement("key", "CFBundleURLSchemes"),
                new XElement("array",
                  new XElement("string", "relay")
                )
              )
            ),
            new XElement("key", "LSApplicationCategoryType"),
            new XElement("string", "public.app-category.productivity"),
            new XElement("key", "LSArchitecturePriority"),
            new XElement("array",
              new XElement("string", "x86_64"),
              new XElement("string", "i386")
            ),
            new XElement("key", "LSEnvironment"),
            new XElement("dict",
              new XElement("key", "LC_CTYPE"),
              new XElement("string", "UTF-8")
            ),
            new XElement("key", "NSHighResolutionCapable"),
            new XElement("true"),
            new XElement("key", "JVMRuntime"),
            new XElement("string", "Runtime"),
            new XElement("key", "JVMMainClassName"),
            new XElement("string", "com.evvetec.brisara.client.Program"),
            new XElement("key", "JVMOptions"),
            new XElement("array",
              GetJvmOptions().Select(o => new XElement("string", o))
            ),
            new XElement("key", "JVMArguments"),
            new XElement("array",
              new XElement("string", relayUrl)
            )
          )
        )
      ));
      // The template is the file at the physical path of the requested URL, and it stays open
      // until the zip has been written out.
      using (Stream bundleSourceStream = File.OpenRead(context.Request.PhysicalPath))
      {
        // The title is made valid as a file name because it becomes the name of the bundle folder.
        string validTitle = title.MakeValidFileName();
        ZipFile file = new ZipFile(bundleSourceStream);
        // Every entry path starts with "BrisaRa.app/" so that the rename below reaches all
        // of them.
        file.AddFileUncompressed("BrisaRa.app/Contents/Java/Evdevo.BrisaRa.Core.jar", coreJarFileBytes);
        file.AddFileUncompressed("BrisaRa.app/Contents/Java/Evdevo.BrisaRa.Client.jar", clientJarFileBytes);
        file.AddFileUncompressed("BrisaRa.app/Contents/Resources/Icon.icns", iconImageFileBytes);
        file.AddFileUncompressed("BrisaRa.app/Contents/Info.plist", plistFileBytes);
        // The rename runs after the adds so that the added entries are renamed too: a title of X
        // turns BrisaRa.app/Contents/Info.plist into X.app/Contents/Info.plist.
        file.ReplaceFileNames("BrisaRa.app/", validTitle + ".app/");
        context.Response.ContentType = "application/octet-stream";
        file.Save(context.Response.OutputStream);
      }
    }

    /// <summary>
    /// Yields the fixed Mac JVM options first and then the arguments from
    /// GetJavaAttachmentArguments; each becomes one string in the plist's JVMOptions array.
    /// </summary>
    private IEnumerable<string> GetJvmOptions()
    {
      // The relative dock icon path names the same Icon.icns that is placed in Contents/Resources.
      yield return "-Xdock:icon=Contents/Resources/Icon.icns";
      yield return "-Dapple.laf.useScreenMenuBar=true";
      yield return "-Dcom.apple.macos.use-file-dialog-packages=true";
      yield return "-Dcom.apple.macos.useScreenMenuBar=true";
      yield return "-Dfile.encoding=UTF-8";
      yield return "-DshouldRegisterMacUriHandler=true";
      // Caps the JVM heap at 512 MB.
      yield return "-Xmx512M";

      foreach (string argument in WebExtensions.GetJavaAttachmentArguments())
        yield return argument;
    }
  }
}
