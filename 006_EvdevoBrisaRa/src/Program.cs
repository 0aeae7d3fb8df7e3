/*
 * Main picks a path from the first command-line argument. The "checklicense", "resx2properties",
 * "networkforwardingtest" and "launch" tasks each do one job and return an exit code. Any other
 * argument, or none, builds the session manager, relay and web server services. These run either
 * interactively or under the Windows service controller. The web server service gets
 * KickStartWebServer as a callback, and that callback requests a set of pages.
 */
namespace Evdevo.BrisaRa;

using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.Security.Policy;
using System.ServiceProcess;
using Evdevo.BrisaRa;

static class Program
{
    [LoaderOptimization(LoaderOptimization.MultiDomain)]
    static int Main(string[] args)
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var fileInfo = new FileInfo(assembly.Location);
        // The application base is the parent of the assembly's folder. For example, an assembly in
        // App\Bin gives App, which is where web.config is looked up and which matches the "Bin"
        // private bin path below.
        var executingDirectory = fileInfo.Directory.Parent.FullName;

        // A missing argument yields null. A null task matches no case, so it falls through to
        // service mode.
        var task = args is {Length: > 0} ? args[0] : null;
        var parameter1 = args is {Length: > 1} ? args[1] : null;
        var parameter2 = args is {Length: > 2} ? args[2] : null;
        var parameter3 = args is {Length: > 3} ? args[3] : null;

        switch (task)
        {
            case "checklicense":
            {
                // parameter1 must be a version string, because new Version throws on null or
                // malformed input.
                var realRelease = new Version(parameter1);

                var appDomainSetup = new AppDomainSetup
                {
                    ApplicationBase = executingDirectory,
                    ConfigurationFile = "web.config",
                    PrivateBinPath = "Bin",
                    PrivateBinPathProbe = "*",
                    LoaderOptimization = LoaderOptimization.MultiDomain
                };

                // The license check runs in a separate AppDomain rooted at the application base,
                // so it reads that application's web.config and Bin assemblies.
                var evidence = new Evidence(AppDomain.CurrentDomain.Evidence);

                AppDomain checkLicenseDomain = AppDomain.CreateDomain("LicenseChecker", evidence, appDomainSetup);

                LicenseChecker checker = (LicenseChecker)checkLicenseDomain.CreateInstanceAndUnwrap(typeof(LicenseChecker).Assembly.FullName, typeof(LicenseChecker).FullName);

                bool valid = checker.CheckLicense(realRelease);

                // Returns 0 when the license is valid and 1 otherwise, for use as the process exit
                // code.
                if (!valid)
                {
                    return 1;
                }

                return 0;
            }

            case "resx2properties":
            {
                // parameter1 is the source read by WriteResXToProperties and parameter2 is the
                // output path. File.Create creates or truncates that output file.
                using var resourceStream = File.Create(parameter2);
                ServerExtensions.WriteResXToProperties(parameter1, resourceStream);

                return 0;
            }

            case "networkforwardingtest":
            {
                NetworkConfiguration.TryStartForwardingRouterTcpPort(500, 500, null, "BrisaRa Test");
                Singleton<ServerToolkit>.Instance.RunTracingInteractively(new ITraceSource[] { TypeTrace<NetworkAccess>.Source, TypeTrace<Exception>.Source });

                return 0;
            }

            case "launch":
            {
                string pageUrlPart = null;

                // The comparison ignores case, so "HOST" also selects the Host page. Any other
                // value, or no value, leaves pageUrlPart null.
                if (string.Equals(parameter1, "administration", StringComparison.InvariantCultureIgnoreCase))
                {
                    pageUrlPart = "Administration";
                }
                else if (string.Equals(parameter1, "host", StringComparison.InvariantCultureIgnoreCase))
                {
                    pageUrlPart = "Host";
                }
                else if (string.Equals(parameter1, "guest", StringComparison.InvariantCultureIgnoreCase))
                {
                    pageUrlPart = "Guest";
                }

                string configurationFilePath = Path.Combine(executingDirectory, "web.config");

                var appSettings = Singleton<ServerToolkit>.Instance.LoadConfigurationFileAppSettings(configurationFilePath);

                Uri webServerUri = null;

                // First an externally reported URI is tried. It is adopted only when the remote
                // check reports no error and a direct request to that URI returns HTTP 200. Every
                // exception, including timeouts, is swallowed, which leaves webServerUri null.
                try
                {
                    var externalAccessibilityCheckParameters = ServerExtensions.GetExternalAccessibilityCheckParameters(appSettings, null);
                    var webRequest = ServerExtensions.CreateWebRequest("http://check.product.example/AccessibilityCheck.axd", externalAccessibilityCheckParameters, 10000);

                    using (var webResponse = webRequest.GetResponse())
                    {
                        using var responseStream = webResponse.GetResponseStream();

                        var externalAccessibilityTestResult = responseStream.DeserializeXml<ExternalAccessibilityTestResult>();

                        if (externalAccessibilityTestResult.WebServerErrorMessage == null)
                        {
                            webRequest = ServerExtensions.CreateWebRequest(externalAccessibilityTestResult.WebServerUri, (NameValueCollection)null, 10000);

                            using var webResponse2 = (HttpWebResponse)webRequest.GetResponse();

                            if (webResponse2.StatusCode == HttpStatusCode.OK)
                            {
                                webServerUri = new Uri(externalAccessibilityTestResult.WebServerUri);
                            }
                        }
                    }
                }
                catch
                {
                }

                // Falls back to the web server URI built from the local app settings.
                if (webServerUri == null)
                {
                    webServerUri = ServerExtensions.GetWebServerUri(appSettings, null, false, false).Uri;
                }

                var pageUrl = new Uri(webServerUri, pageUrlPart).ToString();

                Singleton<ServerToolkit>.Instance.LaunchUrl(pageUrl);

                return 0;
            }
        }


        // An instance id is passed only for the "instance" task. With any other task every service
        // gets null.
        var instanceId = task == "instance" ? parameter1 : null;

        var configurationSections = new[] { "/configuration/appSettings", "/configuration/system.serviceModel" };

        // Array order matters for the interactive bitmask: bit 0 is the session manager, bit 1 the
        // relay and bit 2 the web server.
        var serviceBaseEx = new ServiceBaseEx[]
        {
            new AppDomainRootObjectConfigurationService("BrisaRa Session Manager", instanceId, typeof(SessionManagerServiceHost), executingDirectory, null, "web.config", "Bin", configurationSections),

            new AppDomainRootObjectConfigurationService("BrisaRa Relay", instanceId, typeof(RelayManager), executingDirectory, null, "web.config", "Bin", configurationSections),

            new WebServerAppDomainService("BrisaRa Web Server", instanceId, executingDirectory, KickStartWebServer)
        };

        if (task == "interactive")
        {
            // parameter1 acts as a bitmask, and a value of 0 selects all services. For example,
            // "5" (binary 101) runs the session manager and the web server. parameter2 and
            // parameter3 go through int.Parse, so non-numeric text throws, and a missing value
            // gives 0.
            Singleton<ServerToolkit>.Instance.RunServicesInteractively(serviceBaseEx.Where((s, i) => parameter1.TryParseInt64() == 0 || ((1 << i) & parameter1.TryParseInt64()) != 0), parameter2 == null ? 0 : int.Parse(parameter2), parameter3 == null ? 0 : int.Parse(parameter3));
        }
        else
        {
            ServiceBase.Run(serviceBaseEx);
        }

        return 0;
    }

    /// <summary>
    /// Holds the delegate, which is created on the first call and reused on later calls.
    /// </summary>
    static Proc proc;


    static void KickStartWebServer()
    {
        if (proc == null)
        {
            proc = KickStartWebServerCore;
        }

        proc.Try();
    }

    /// <summary>
    /// Requests the pages in a set order. The setup wizard is requested only before setup is done.
    /// Session groups are fetched through a pooled channel only after setup. Login and
    /// Administration come last.
    /// </summary>
    static void KickStartWebServerCore()
    {
        if (!SetupModule.IsSetup)
        {
            WebExtensions.KickStartHttpRuntime("SetupWizard.aspx");
        }

        WebExtensions.KickStartHttpRuntime("Script.ashx");
        WebExtensions.KickStartHttpRuntime("Host.aspx");
        WebExtensions.KickStartHttpRuntime("Guest.aspx");
        WebExtensions.KickStartHttpRuntime("Service.ashx/GetSessionGroups");

        if (SetupModule.IsSetup)
        {
            // The borrowed channel is disposed when this block ends.
            using var sessionManagerChannel = ServiceChannelPool<ISessionManagerChannel>.Instance.Borrow();
            sessionManagerChannel.GetSessionGroups();
        }

        WebExtensions.KickStartHttpRuntime("Login.aspx");
        WebExtensions.KickStartHttpRuntime("Administration.aspx");
    }
}
