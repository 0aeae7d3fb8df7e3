/*
 * Creates a new app domain for a given root type and creates the root object in it. The domain
 * uses the service's base path, a configuration file and a private bin directory. The same
 * configuration file under the base path is the one whose nodes are watched for restarts.
 */
using System;
using System.IO;
using System.Security.Policy;
using System.Threading;

namespace Evdevo.BrisaRa
{
    public class AppDomainRootObjectConfigurationService : AppDomainConfigurationService
    {
        public AppDomainRootObjectConfigurationService(string serviceName, object instance, Type rootType, string basePath, CrossAppDomainDelegate kickStartProc, string configurationFileName, string binDirectoryName, params string[] monitorConfigurationNodes)
            : base(serviceName, instance, basePath, kickStartProc, monitorConfigurationNodes)
        {
            this.configurationFileName = configurationFileName.AssertArgumentNonNull();
            // The full path is kept for the restart check, while the setup below gets only the
            // file name.
            configurationFilePath = Path.Combine(basePath, configurationFileName);
            this.binDirectoryName = binDirectoryName;
            this.rootType = rootType.AssertArgumentNonNull();
        }

        /// <summary>
        /// All instances share this counter and raise it with Interlocked, so each created domain
        /// gets a distinct number.
        /// </summary>
        static long domainIDCounter;

        string configurationFileName;
        string configurationFilePath;
        string binDirectoryName;
        Type rootType;

        protected override AppDomainRoot CreateAppDomainRoot()
        {
            var setup = new AppDomainSetup
            {
                ApplicationBase = BasePath,
                ConfigurationFile = configurationFileName,
                PrivateBinPath = binDirectoryName,
                PrivateBinPathProbe = "*"
            };

            // The new domain gets a copy of the current domain's evidence.
            Evidence evidence = new Evidence(AppDomain.CurrentDomain.Evidence);
            long domainID = Interlocked.Increment(ref domainIDCounter);
            // The number has at least four digits: a root type named Host with number 7 gives
            // Host-0007, and number 12345 gives Host-12345.
            string friendlyName = string.Format("{0}-{1:0000}", rootType.Name, domainID);
            AppDomain appDomain = AppDomain.CreateDomain(friendlyName, evidence, setup);
            // The root type must derive from AppDomainRoot and be creatable by name in the new
            // domain; when it can't be created, the domain is unloaded again.
            try
            {
                return (AppDomainRoot)appDomain.CreateInstance(rootType.Assembly.FullName, rootType.FullName).Unwrap();
            }
            catch
            {
                AppDomain.Unload(appDomain);
                throw;
            }
        }

        protected override string GetConfigurationFilePath()
        {
            return configurationFilePath;
        }
    }
}
