/*
 * Builds a Mac application bundle download. The client zip beside the requested path receives a
 * bundle name, an icon file, the request's query string and the guest attachments. Its top folder
 * is then renamed after the application title, and the zip is written straight to the response.
 */
using System.Text;

namespace Evdevo.BrisaRa
{
    public class MacBundleDownloadHandler : LaunchHandler
    {
        public override void ProcessRequest(System.Web.HttpContext context)
        {
            var title = ServerExtensions.GetApplicationTitleClient();
            var safeTitle = title.MakeValidFileName();
            // Backslashes are escaped before quotes, because otherwise the backslash added for
            // each quote would be doubled; a title A"B is written as A\"B, in UTF-16 text with a
            // leading byte-order mark.
            var infoPlistStrings = Encoding.Unicode.GetBytes(("\uFEFF\"CFBundleName\" = \"{0}\";").FormatV(title.Replace(@"\", @"\\").Replace(@"""", @"\""")));

            var icnsFile = new IcnsFile();
            icnsFile.AddPngIcon(16, ClientConfig.GetItem<byte[]>(ClientConfigKey.ApplicationIcon16));
            icnsFile.AddPngIcon(32, ClientConfig.GetItem<byte[]>(ClientConfigKey.ApplicationIcon32));
            icnsFile.AddPngIcon(256, ClientConfig.GetItem<byte[]>(ClientConfigKey.ApplicationIcon256));

            var icnsFileData = icnsFile.Save();

            var attachmentsArguments = Encoding.ASCII.GetBytes(context.Request.Url.Query);

            using (var stream = OpenFileRead(context, "Evdevo.BrisaRa.Client", ".zip"))
            {
                var zipFile = new ZipFile(stream);

                zipFile.AddFile(@"BrisaRa.app/Contents/Resources/en.lproj/InfoPlist.strings", infoPlistStrings);
                zipFile.AddFile(@"BrisaRa.app/Contents/Resources/Icon.icns", icnsFileData);
                zipFile.AddFile(@"BrisaRa.app/Contents/Resources/ClientLaunchParameters.txt", attachmentsArguments);

                foreach (var pair in ClientConfig.GetAttachments(ClientType.Guest))
                    zipFile.AddFile(@"BrisaRa.app/Contents/Resources/" + pair.Key.Replace("/", "."), pair.Value);

                // Called after the entries above were added under the fixed BrisaRa.app/ prefix,
                // which it replaces with the file-name-safe title.
                zipFile.ReplaceFileNames(@"BrisaRa.app/", safeTitle + ".app/");

                context.Response.ContentType = "application/octet-stream";

                zipFile.Save(context.Response.OutputStream);
            }
        }
    }
}
