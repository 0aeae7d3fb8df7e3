/*
 * Renders a disabled link button with the "Disabled" CSS class, which replaces any class set on
 * the control, and an inert href.
 */
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Evdevo.BrisaRa
{
    public class LinkButtonEx : LinkButton
    {
        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            if (!Enabled)
                ControlStyle.CssClass = "Disabled";

            base.AddAttributesToRender(writer);

            // Added after the base attributes, so the disabled link still carries an href.
            if (!Enabled)
                writer.AddAttribute(HtmlTextWriterAttribute.Href, "javascript:void(0)");
        }
    }
}
