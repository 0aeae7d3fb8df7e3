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

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);

            writer.AddAttribute(HtmlTextWriterAttribute.Value, Text);
        }
    }
}
