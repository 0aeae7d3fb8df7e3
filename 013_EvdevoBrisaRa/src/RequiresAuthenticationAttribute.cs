using System;
using System.Web;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Marks a page or service that anonymous users may not reach. Once the request's handler is
    /// known, an anonymous request for a marked handler ends with 401, which the forms module turns
    /// into a login redirect or a basic challenge. A CORS preflight (OPTIONS) carries no
    /// credentials, so one for a web service goes on to the service, which answers it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class RequiresAuthenticationAttribute : Attribute
    {
        public static void OnPostMapRequestHandler(object sender, EventArgs e)
        {
            var application = (HttpApplication)sender;
            var context = application.Context;

            if (context.Handler != null && context.Handler.GetType().IsDefined(typeof(RequiresAuthenticationAttribute), true)
                && (context.User == null || !context.User.Identity.IsAuthenticated)
                && !(context.Request.HttpMethod == "OPTIONS" && context.Handler is WebServiceBase))
            {
                context.Response.StatusCode = 401;
                application.CompleteRequest();
            }
        }
    }
}
