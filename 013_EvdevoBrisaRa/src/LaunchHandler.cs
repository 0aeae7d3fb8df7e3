/*
 * Shared helpers for launch handlers: URLs built from the configured web server address, and files
 * read from the directory of the requested path.
 */
using System.Configuration;
using System.IO;
using System.Web;

namespace Evdevo.BrisaRa
{
    public abstract class LaunchHandler : SingletonHandler
    {
        protected string GetBaseUrl(HttpContext context)
        {
            return ConfigurationManager.AppSettings.GetWebServerUri(context.Request.Url, true, false).ToString();
        }

        protected string GetBinUrl(HttpContext context)
        {
            // This is the codebase WebStartHandler writes, so the jar names in the JNLP resolve
            // under Bin/.
            return GetBaseUrl(context) + "Bin/";
        }

        protected FileStream OpenFileRead(HttpContext context, string baseName, string extension)
        {
            // Only the directory of the request's physical path is used; the caller must dispose
            // the returned stream, and File.OpenRead throws if the file is missing.
            var exeFilePath = Path.Combine(Path.GetDirectoryName(context.Request.PhysicalPath), baseName + extension);

            return File.OpenRead(exeFilePath);
        }
    }
}
