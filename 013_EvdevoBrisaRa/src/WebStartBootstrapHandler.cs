/*
 * Launch file for the bootstrap client: the JNLP lists the bootstrap, client and core jars plus
 * one native library jar. It also carries attachment properties for both guest and support
 * clients.
 */
namespace Evdevo.BrisaRa
{
    public class WebStartBootstrapHandler : WebStartHandler
    {
        protected override ClientType[] ClientTypes
        {
            get { return new[] {ClientType.Guest, ClientType.Support}; }
        }

        protected override string[] JarFileNames
        {
            get
            {
                return new[]
                           {
                               "Evdevo.BrisaRa.ClientBootstrap.jar",
                               "Evdevo.BrisaRa.Client.jar",
                               "Evdevo.BrisaRa.Core.jar",
                           };
            }
        }

        /// <summary>
        /// Each name here becomes a nativelib element with the same fixed version as the jars.
        /// </summary>
        protected override string[] NativeLibFileNames
        {
            get
            {
                return new[]
                           {
                               "Evdevo.BrisaRa.Client.exe.jar",
                           };
            }
        }
    }
}
