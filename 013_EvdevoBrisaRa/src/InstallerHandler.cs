/*
 * HTTP handler that generates an installer download: the requested file's extension picks an
 * InstallerFileBuilder, which writes the body into the response stream using the file's directory
 * and launch parameters taken from the query string.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
namespace Evdevo.BrisaRa
{
	public class InstallerHandler : SingletonHandler
	{
		public override void ProcessRequest(HttpContext context)
		{
			string fileName = Path.GetFileName(context.Request.PhysicalPath);
			string extension = Path.GetExtension(context.Request.PhysicalPath);
			InstallerFileBuilder installerFileBuilder = InstallerFileBuilder.Create(extension);
			string directoryName = Path.GetDirectoryName(context.Request.PhysicalPath);
			ClientLaunchParameters clientLaunchParameters = new ClientLaunchParameters(context.Request.QueryString);
			string contentType = installerFileBuilder.GetContentType();
			// Content headers depend on the browser: Internet Explorer user agents go through
			// WriteContentHeaders with the file name, Safari on Mac OS X 10.5 or 10.6 gets a
			// forced-download type, and all others get the builder's type.
			if (context.Request.UserAgent != null && Regex.IsMatch(context.Request.UserAgent, "MSIE|Trident"))
			{
				WebExtensions.WriteContentHeaders(context.Response, contentType, true, fileName);
			}
			else if (context.Request.UserAgent != null && Regex.IsMatch(context.Request.UserAgent, "Mac OS X 10[._][56].*Safari"))
			{
				context.Response.ContentType = "application/force-download";
			}
			else
			{
				context.Response.ContentType = contentType;
			}
			installerFileBuilder.BuildFile(context.Response.OutputStream, directoryName, clientLaunchParameters);
		}
	}
}
