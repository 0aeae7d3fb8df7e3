using System.Web;

namespace Evdevo.BrisaRa
{
    public abstract class ClickOnceRedirectionHandler : LaunchHandler
    {
        protected string GetApplicationUrl(HttpContext context)
        {
            // The incoming query string is carried over as is, so whatever follows "?" in the
            // request reaches the application URL unchanged.
            return GetBaseUrl(context) + "Evdevo.BrisaRa.Client.application" + context.Request.Url.Query;
        }
    }
}
