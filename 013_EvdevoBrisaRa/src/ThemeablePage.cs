/*
 * Page that applies the theme named by the Theme query string parameter; it sets it in PreInit,
 * the last point at which ASP.NET lets Page.Theme change.
 */
using System;
using System.Web.UI;

namespace Evdevo.BrisaRa
{
    public class ThemeablePage : BasePage
    {
        protected override void OnPreInit(EventArgs e)
        {
            base.OnPreInit(e);

            var theme = Request.QueryString["Theme"];

            if (theme != null)
            {
                Page.Theme = theme;
            }
        }
    }
}
