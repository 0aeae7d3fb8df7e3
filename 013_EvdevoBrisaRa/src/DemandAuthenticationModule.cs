/*
 * Handles AuthorizeRequest under Windows authentication and uses a marker cookie to keep a browser
 * that has once authenticated from being served anonymously. The first authenticated response sets
 * the cookie. Any later request that carries it but arrives unauthenticated is answered with 401
 * and ended.
 */
using System;
using System.Security;
using System.Security.Principal;
using System.Web;
using System.Web.Configuration;

namespace Evdevo.BrisaRa
{
  public class DemandAuthenticationModule: IHttpModule
  {
    const string DemandAuthenticationCookieName = "DemandAuthentication";

    public void Dispose()
    {
    }

    public void Init(HttpApplication context)
    {
      context.AssertArgumentNonNull().AuthorizeRequest += OnAuthorizeRequest;
    }

    void OnAuthorizeRequest(object sender, EventArgs e)
    {
      HttpContext context = HttpContext.Current;

      if (WebConfigurationManager.AuthenticationMode == AuthenticationMode.Windows)
      {
        HttpCookie demandAuthenticationCookie = context.Request.Cookies[DemandAuthenticationCookieName];

        if (demandAuthenticationCookie != null && !context.User.Identity.IsAuthenticated)
        {
          // A request that has the cookie but no identity stops here, and no later pipeline stage
          // or handler runs for it.
          context.Response.StatusCode = 401;
          context.Response.End();
        }
        else if (demandAuthenticationCookie == null && context.User.Identity.IsAuthenticated)
        {
          // The cookie gets no value and no expiry, so only its presence is checked.
          demandAuthenticationCookie = new HttpCookie(DemandAuthenticationCookieName);
          context.Response.AppendCookie(demandAuthenticationCookie);
        }
      }
    }
  }
}
