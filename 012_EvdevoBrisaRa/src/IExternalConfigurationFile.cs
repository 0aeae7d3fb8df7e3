/*
 * Reads app settings and a compilation temp directory from external configuration.
 */
using System.Collections.Specialized;

namespace Evdevo.BrisaRa
{
  public interface IExternalConfigurationFile
  {
    NameValueCollection GetAppSettings();

    string GetSystemWebCompilationTempDirectory();
  }
}
