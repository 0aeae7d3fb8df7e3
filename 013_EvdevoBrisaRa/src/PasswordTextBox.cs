using System;
using System.Collections.Specialized;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Evdevo.BrisaRa
{
    public class PasswordTextBox : TextBox
    {
        public PasswordTextBox()
        {
            TextMode = TextBoxMode.Password;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // The password is kept in view state, so the page encrypts it.
            Page.RegisterRequiresViewStateEncryption();
        }

        protected override void LoadViewState(object savedState)
        {
            var restoredState = (Pair)savedState;
            base.LoadViewState(restoredState.First);
            Text = (string)restoredState.Second;
        }

        protected override object SaveViewState()
        {
            var baseState = base.SaveViewState();
            return new Pair(baseState, Text);
        }

        protected override bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            // The box is rendered without its value, so it comes back empty; the password kept in
            // view state stands then.
            return !string.IsNullOrEmpty(postCollection[postDataKey]) && base.LoadPostData(postDataKey, postCollection);
        }
    }
}
