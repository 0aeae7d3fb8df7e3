/*
 * Writes a Java Web Start launch file (JNLP) to the response. Subclasses supply the jar and native
 * library names, plus the client types whose attachments become properties. Everything else is
 * shared: title, icons, permissions, memory limits and the fixed property set. The current query
 * string reaches the client as its single argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Web;
using System.Xml.Linq;

namespace Evdevo.BrisaRa
{
    public abstract class WebStartHandler : LaunchHandler
    {
        protected abstract ClientType[] ClientTypes
        {
            get;
        }

        protected abstract string[] JarFileNames
        {
            get;
        }

        protected abstract string[] NativeLibFileNames
        {
            get;
        }

        public override void ProcessRequest(HttpContext context)
        {
            // Browsers that ASP.NET identifies as "IE" keep the default cache settings.
            if (!context.Request.Browser.IsBrowser("IE"))
                context.Response.Cache.SetCacheability(HttpCacheability.NoCache);

            context.Response.ContentType = "application/x-java-jnlp-file";

            var doc = new XDocument(
                new XDeclaration("1.0", null, null),
                new XElement("jnlp",
                    new XAttribute("codebase", GetBinUrl(context)),
                    new XElement("information",
                        new XElement("title", ServerExtensions.GetApplicationTitleClient()),
                        new XElement("vendor", "Example Software Vendor"),
                        new XElement("icon",
                            new XAttribute("href", ClientIconHandler.GetUrl(ClientConfigKey.ApplicationIcon48))),
                        new XElement("icon",
                            new XAttribute("kind", "splash"),
                            new XAttribute("href", ClientIconHandler.GetUrl(ClientConfigKey.ApplicationIcon256)))),
                    new XElement("security",
                        new XElement("all-permissions")),
                    new XElement("update",
                        new XAttribute("check", "always"),
                        new XAttribute("policy", "always")),
                    new XElement("application-desc",
                        new XElement("argument", context.Request.Url.Query)),
                    new XElement("resources",
                        new XElement("j2se",
                            new XAttribute("version", "1.5+"),
                            new XAttribute("initial-heap-size", "32m"),
                            new XAttribute("max-heap-size", "512m")),
                        from jarFileUrl in this.JarFileNames
                        select new XElement("jar",
                            new XAttribute("href", jarFileUrl),
                            new XAttribute("version", "4.4.7175.5302")),
                        from nativeLibFileUrl in this.NativeLibFileNames
                        select new XElement("nativelib",
                            new XAttribute("href", nativeLibFileUrl),
                            new XAttribute("version", "4.4.7175.5302")),
                        from property in this.GetProperties()
                        select new
                                   XElement("property",
                                            new XAttribute("name", property.Item1),
                                            new XAttribute("value", property.Item2)))));

            doc.Save(context.Response.Output);
        }

        /// <summary>
        /// Yields its pairs lazily, while the document above is being constructed: the fixed
        /// properties first, then the Base64 attachment arguments for this handler's client types.
        /// </summary>
        private IEnumerable<Tuple<string, string>> GetProperties()
        {
            yield return Tuple.Create("apple.laf.useScreenMenuBar", "true");
            yield return Tuple.Create("com.apple.macos.useScreenMenuBar", "true");
            yield return Tuple.Create("com.apple.macos.use-file-dialog-packages", "true");
            yield return Tuple.Create("jnlp.brisara.client.stop.exit", "true");
            yield return Tuple.Create("jnlp.brisara.guest.tray.icon.display", "true");

            foreach (var javaAttachmentArgument in ServerExtensions.GetJavaPropertyBase64AttachmentArguments(true, Int32.MaxValue, this.ClientTypes))
                yield return javaAttachmentArgument;
        }
    }
}
