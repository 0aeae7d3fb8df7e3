/*
 * Restarts a service hosted in a child app domain when chosen nodes of an XML configuration file
 * change, not on every write to that file. At start it records the text of each node named by the
 * XPath expressions given to the constructor. On a restart check it rereads the file only if the
 * file was written after the given time. It asks for a restart only when the recorded texts
 * differ. Derived classes supply the file path.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using System.Security.Policy;

namespace Evdevo.BrisaRa
{
    public abstract class AppDomainConfigurationService : AppDomainServiceBase
    {
        public AppDomainConfigurationService(string serviceName, object instance, string basePath, CrossAppDomainDelegate kickStartProc, params string[] monitorConfigurationNodes)
            : base(serviceName, instance, basePath, kickStartProc)
        {
            // Each entry is an XPath expression, and the order of the array fixes the order of the
            // texts compared later.
            this.monitorConfigurationNodes = monitorConfigurationNodes.AssertArgumentNonNull();
        }

        string[] monitorConfigurationNodes;
        string[] lastConfigurationNodeTexts;

        protected override void StartServiceInternal()
        {
            base.StartServiceInternal();
            // This runs after the base start, so a failing domain creation leaves the previous
            // texts in place.
            lastConfigurationNodeTexts = GetConfigurationNodeTexts();
        }

        protected abstract string GetConfigurationFilePath();

        protected override bool CheckNeedsRestart(DateTime since)
        {
            // check needs restart

            if (base.CheckNeedsRestart(since))
                return true;

            // configuration file changed?

            string configurationFilePath = GetConfigurationFilePath();
            if (File.GetLastWriteTime(configurationFilePath) > since)
            {
                // child configuration changed?

                string[] currentConfigurationNodeTexts = GetConfigurationNodeTexts();
                // The texts are compared position by position, and a node missing both times
                // counts as equal, so saving the file without touching a monitored node causes no
                // restart.
                if (!currentConfigurationNodeTexts.SequenceEqual(lastConfigurationNodeTexts))
                {
                    lastConfigurationNodeTexts = currentConfigurationNodeTexts;
                    return true; // yes, restart
                }
            }

            return false;
        }

        string[] GetConfigurationNodeTexts()
        {
            string[] configurationNodeTexts = new string[monitorConfigurationNodes.Length];
            string configurationFilePath = GetConfigurationFilePath();
            XPathNavigator xpathNavigator = configurationFilePath.LoadXPathNavigator();
            for (int index = 0; index < monitorConfigurationNodes.Length; index++)
                try
                {
                    // A missing node or an XPath error leaves that entry null. Errors while
                    // loading the file happen outside this try and reach the caller.
                    XPathNavigator node = xpathNavigator.SelectSingleNode(monitorConfigurationNodes[index]);
                    if (node != null)
                        configurationNodeTexts[index] = node.Value;
                }
                catch (Exception ex)
                {
                    Toolkit.Instance.TraceHandledException(ex);
                }
            return configurationNodeTexts;
        }
    }
}
