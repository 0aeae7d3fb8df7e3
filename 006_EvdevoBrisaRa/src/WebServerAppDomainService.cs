/*
 * Hosts an ASP.NET application from the base path in its own domain through ApplicationHost,
 * taking the virtual path from web.config.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.Hosting;
using System.Web.Management;

namespace Evdevo.BrisaRa
{
    public class WebServerAppDomainService : AppDomainServiceBase
    {
        public WebServerAppDomainService(string serviceName, object instance, string basePath, CrossAppDomainDelegate kickStartProc)
            : base(serviceName, instance, basePath, kickStartProc)
        {
        }

        protected override AppDomainRoot CreateAppDomainRoot()
        {
            string runtimeDirectory = RuntimeEnvironment.GetRuntimeDirectory();
            string temporaryAspNetFilesPath = Path.Combine(runtimeDirectory, @"Temporary ASP.NET Files");
            temporaryAspNetFilesPath.EnsureDirectoryExists();

            string findWebConfigPath = Path.Combine(BasePath, "web.config");
            string listenUriText = findWebConfigPath.GetAppSettingValue("WebServerListenUri");
            // Only the Path of the parsed listen address is used, as the application's virtual
            // path.
            UriBuilder listenUriBuilder = listenUriText.ParsePossibleUriPrefix();

            // The proxy is cast to WebServer and returned as AppDomainRoot, so WebServer must
            // derive from AppDomainRoot.
            return (WebServer)ApplicationHost.CreateApplicationHost(typeof(WebServer), listenUriBuilder.Path, BasePath);
        }
    }
}
