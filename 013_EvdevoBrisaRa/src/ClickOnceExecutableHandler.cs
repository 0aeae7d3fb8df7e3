/*
 * Builds a per-request copy of a client executable and sends it as a download. The URL of the
 * ClickOnce manifest handler, carrying the current query string, is embedded into the executable
 * read from disk. Subclasses choose the executable only through ExecutableBaseName.
 */
using System;
using System.IO;
using System.Web;

namespace Evdevo.BrisaRa
{
    public abstract class ClickOnceExecutableHandler : LaunchHandler
    {
        protected abstract string ExecutableBaseName
        {
            get;
        }

        public override void ProcessRequest(HttpContext context)
        {
            var serverRelativeHandlerPath = WebConfigurationManager.GetHandlerPath(typeof(ClickOnceDirectHandler));
            // Every '*' in the registered handler path is replaced, turning the wildcard
            // registration into a concrete file name.
            var handlerPath = serverRelativeHandlerPath.Replace("*", "Evdevo.BrisaRa");
            var targetUrl = GetBaseUrl(context) + handlerPath + context.Request.Url.Query;

            using (var stream = OpenFileRead(context, this.ExecutableBaseName, ".exe"))
            {
                var exeFile = new ExeFile(stream);

                exeFile.SetUrlPayload(targetUrl);

                var fileName = Path.GetFileName(context.Request.PhysicalPath);

                // Headers go out before Save starts writing the body, and the download is named
                // after the requested file, not the executable.
                context.Response.WriteContentHeaders("application/octet-stream", true, fileName);

                exeFile.Save(context.Response.OutputStream);
            }
        }
    }
}
