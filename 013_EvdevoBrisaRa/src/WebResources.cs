/*
 * Static shortcuts for strings and objects from the shared WebResourceManager instance.
 */
namespace Evdevo.BrisaRa
{
  public static class WebResources
  {
    public static string GetString(string key) => ((ResourceManagerEx) WebResourceManager.Instance).GetString(key);

    public static object GetObject(string key) => ((ResourceManagerEx) WebResourceManager.Instance).GetObject(key);
  }
}
