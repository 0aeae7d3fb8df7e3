/*
 * Builds an .ico from PNG resources named by the "r" query value plus a size: r=app looks up
 * app16, app32, app48 and app64, and only byte[] hits are added.
 */
using System.Web;

namespace Evdevo.BrisaRa
{
  public class FavIconHandler : SingletonHandler
  {
    public override void ProcessRequest(HttpContext context)
    {
      var queryString = context.Request.QueryString["r"];
      var icoFile = new IcoFile();
      foreach (var num in new[]
      {
        16,
        32,
        48,
        64
      })
      {
        if (((ResourceManagerEx) WebResourceManager.Instance).GetObject(queryString + num) is byte[] bytes)
          icoFile.AddPngIcon(num, bytes);
      }
      context.Response.ContentType = "image/vnd.microsoft.icon";
      icoFile.Save(context.Response.OutputStream);
    }
  }
}
