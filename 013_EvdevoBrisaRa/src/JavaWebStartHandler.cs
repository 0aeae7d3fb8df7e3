using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Evdevo.BrisaRa
{
    public abstract class JavaWebStartHandler : LaunchHandler
    {
        protected abstract ClientType[] ClientTypes { get; }
        protected abstract string[] JarFileNames { get; }
        protected abstract string[] NativeLibFileNames { get; }

        public override void ProcessRequest(HttpContext context)
        {
            // Every browser except IE gets a no-cache header, so a fresh descriptor with current
            // query and attachments is fetched each time.
            if (!context.Request.Browser.IsBrowser("IE"))
                context.Response.Cache.SetCacheability(HttpCacheability.NoCache);

            context.Response.ContentType = "application/x-java-jnlp-file";

            var iconUrl = ClientIconHandler.GetUrl("ApplicationIcon48");

            var document = new XDocument(
                new XDeclaration("1.0", null, null),
                new XElement(
                    "jnlp",
                    new XAttribute("codebase", GetBaseUrl(context)),
                    new XElement(
                        "information",
                        new XElement("title", ServerExtensions.GetApplicationTitleClient()),
                        new XElement("vendor", "Northwind Labs Ltd."),
                        new XElement("icon", new XAttribute("href", iconUrl)),
                        new XElement("icon", new XAttribute("kind", "splash"), new XAttribute("href", iconUrl))
                    ),
                    new XElement("security", new XElement("all-permissions")),
                    new XElement("update", new XAttribute("check", "always"), new XAttribute("policy", "always")),
                    new XElement("application-desc", new XElement("argument", context.Request.Url.Query)),
                    new XElement(
                        "resources",
                        new XElement("j2se", new XAttribute("version", "1.5+"), new XAttribute("initial-heap-size", "32m"), new XAttribute("max-heap-size", "512m")),
                        JarFileNames.Select(jarFileUrl => new XElement("jar", new XAttribute("href", jarFileUrl), new XAttribute("version", "3.3.4664.4891"))),
                        NativeLibFileNames.Select(nativeLibFileUrl => new XElement("nativelib", new XAttribute("href", nativeLibFileUrl), new XAttribute("version", "3.3.4664.4891"))),
                        GetProperties().Select(property => new XElement("property", new XAttribute("name", property.Item1), new XAttribute("value", property.Item2)))
                    )
                )
            );

            document.Save(context.Response.Output);
        }

        /// <summary>
        /// Lazily enumerated, so ClientConfig.GetAttachments runs when the document is built rather
        /// than when this method is called.
        /// </summary>
        IEnumerable<Tuple<string, string>> GetProperties()
        {
            yield return Tuple.Create("apple.laf.useScreenMenuBar", "true");
            yield return Tuple.Create("com.apple.macos.useScreenMenuBar", "true");
            yield return Tuple.Create("com.apple.macos.use-file-dialog-packages", "true");
            yield return Tuple.Create("shouldExitOnClientStop", "true");
            yield return Tuple.Create("shouldDisplayTrayIconForGuest", "true");

            foreach (var attachment in ClientConfig.GetAttachments(ClientTypes))
            {
                var key = "file://0/" + attachment.Key;
                var value = Convert.ToBase64String(attachment.Value);

                yield return Tuple.Create(key, value);
            }
        }
    }

    public class JavaWebStartDirectHandler : JavaWebStartHandler
    {
        protected override ClientType[] ClientTypes { get { return new[] { ClientType.JavaDirect }; } }
        protected override string[] JarFileNames { get { return new[] { "Evdevo.BrisaRa.Client.jar", "Evdevo.BrisaRa.Core.jar" }; } }
        protected override string[] NativeLibFileNames { get { return new string[0]; } }
    }

    public class JavaWebStartBootstrapHandler : JavaWebStartHandler
    {
        /// <summary>
        /// The bootstrap client receives attachments for both the Java and ClickOnce clients,
        /// matching the native library it ships.
        /// </summary>
        protected override ClientType[] ClientTypes { get { return new[] { ClientType.JavaDirect, ClientType.ClickOnce }; } }
        protected override string[] JarFileNames { get { return new[] { "Evdevo.BrisaRa.ClientBootstrap.jar", "Evdevo.BrisaRa.Client.jar", "Evdevo.BrisaRa.Core.jar" }; } }
        protected override string[] NativeLibFileNames { get { return new[] { "Evdevo.BrisaRa.Client.exe.jar" }; } }
    }
}
