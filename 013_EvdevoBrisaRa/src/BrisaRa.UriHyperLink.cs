/*
 * Hyperlink that shows its own NavigateUrl as the link text when no Text is set.
 */
namespace Evdevo.BrisaRa
{
    using System.Web.UI;
    using System.Web.UI.WebControls;

    public class UriHyperLink : HyperLink
    {
        protected override void Render(HtmlTextWriter writer)
        {
            if (string.IsNullOrEmpty(Text))
                Text = NavigateUrl;

            base.Render(writer);
        }
    }
}
