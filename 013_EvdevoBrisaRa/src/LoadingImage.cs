/*
 * Image control that starts hidden and shows only while an ASP.NET AJAX partial postback raised by
 * a named control is running. At prerender it finds that control and registers a client function
 * once. It then emits a startup call that hooks the image and the control to the
 * PageRequestManager's beginRequest and endRequest events.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Evdevo.BrisaRa
{
    public class LoadingImage : Image
    {
        /// <summary>
        /// The endRequest handler hides the image after every partial postback, while beginRequest
        /// shows it only when the postback element is the given control.
        /// </summary>
        const string                    Script =
@"function __initLoadingImage(control, postBackControl) {
	var pageRequestManager = Sys.WebForms.PageRequestManager.getInstance();

	pageRequestManager.add_beginRequest(function(sender, eventArgs) {
		if (eventArgs.get_postBackElement() == postBackControl)
			control.style.display = '';
	});

	pageRequestManager.add_endRequest(function(sender, eventArgs) {
		control.style.display = 'none';
	});
}";

        public string PostBackControl { get; set; }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);

            // Rendered hidden; only the client script changes its display.
            writer.AddStyleAttribute("display", "none");
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // With no PostBackControl set, no script is registered and the image stays hidden.
            if(PostBackControl != null)
            {
                var postBackControl = FindControl(PostBackControl);

                if(postBackControl == null)
                {
                    var message = string.Format("Cannot find post back control '{0}'.", PostBackControl);
                    throw new InvalidOperationException(message);
                }

                var postStartup = string.Format("__initLoadingImage({0}, {1});", this.GetClientReference(), postBackControl.GetClientReference());

                // The type and key are the same for every instance, so the function block is
                // emitted once however many of these images the page holds.
                ScriptManager.RegisterClientScriptBlock(this, GetType(), "Script", Script, true);
                // A new GUID key for each call stops one instance's startup call from replacing
                // another's.
                ScriptManager.RegisterStartupScript(this, GetType(), Guid.NewGuid().ToString(), postStartup, true);
            }
        }
    }
}
