/*
 * HTTP module that gates every request on the app's setup state, read from app settings. Before
 * setup, remote requests are refused unless remote setup is allowed. Paths that match the redirect
 * filter are then sent to the setup page. After setup, the setup page itself redirects to the
 * already-set-up page, or is refused with 403 when none is configured.
 */
using System;
using System.Web;
using System.Configuration;
using System.Text.RegularExpressions;
using System.Web.Configuration;

namespace Evdevo.BrisaRa
{
    public class SetupModule : IHttpModule
    {
        public void Dispose()
        {
        }

        /// <summary>
        /// The check is attached to BeginRequest, so it runs before authentication and before any
        /// handler.
        /// </summary>
        public void Init(HttpApplication context)
        {
            context.BeginRequest += OnBeginRequest;
        }

        public static bool IsSetup
        {
            get { return AppSettingsCache.IsSetup; }
        }

        public static void MarkSetupComplete(Configuration configuration)
        {
            // Only the given Configuration object is changed here; whether it is written to disk
            // depends on the caller.
            configuration.AssertArgumentNonNull().AppSettings.SetValue("IsSetup", "true");
        }

        void OnBeginRequest(object sender, EventArgs e)
        {
            var context = ((HttpApplication)sender).Context;
            // The configured setup page is resolved through the response so the same URL serves
            // for the comparison and the redirect.
            var setupPath = context.Response.ApplyAppPathModifier(AppSettingsCache.SetupPage);
            var isOnSetupPage = String.Equals(context.Request.Path, setupPath, StringComparison.InvariantCultureIgnoreCase);

            if(!AppSettingsCache.IsSetup)
            {
                // The local check runs before the redirect, so a refused remote request is never
                // redirected.
                if(!AppSettingsCache.AllowRemoteSetup && !context.Request.IsLocal)
                {
                    throw new HttpException((int)System.Net.HttpStatusCode.Forbidden, "Application is in setup mode and is only accessible from local machine.");
                }

                // Excluding the setup page itself prevents a redirect loop; paths the filter does
                // not match pass through unchanged.
                if(!isOnSetupPage && Regex.IsMatch(context.Request.Path, AppSettingsCache.SetupRedirectFilter))
                {
                    // The one-argument Redirect also ends the response.
                    context.Response.Redirect(setupPath);
                }
            }
            else if(isOnSetupPage)
            {
                if(AppSettingsCache.AlreadySetupPage != null)
                {
                    var alreadySetupUrl = context.Response.ApplyAppPathModifier(AppSettingsCache.AlreadySetupPage);
                    context.Response.Redirect(alreadySetupUrl);
                }
                else
                {
                    throw new HttpException((int)System.Net.HttpStatusCode.Forbidden, "Application is already setup.");
                }
            }
        }
    }
}
