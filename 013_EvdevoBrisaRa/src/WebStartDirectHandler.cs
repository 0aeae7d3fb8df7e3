/*
 * Launch file for the client alone: only the client and core jars, no native libraries, and
 * attachment properties for guest clients only.
 */
namespace Evdevo.BrisaRa
{
    public class WebStartDirectHandler : WebStartHandler
    {
        protected override ClientType[] ClientTypes
        {
            get { return new[] {ClientType.Guest}; }
        }

        protected override string[] JarFileNames
        {
            get
            {
                return new[]
                           {
                               "Evdevo.BrisaRa.Client.jar",
                               "Evdevo.BrisaRa.Core.jar",
                           };
            }
        }

        protected override string[] NativeLibFileNames
        {
            // An empty array makes WebStartHandler emit no nativelib elements.
            get { return new string[] {}; }
        }
    }
}
