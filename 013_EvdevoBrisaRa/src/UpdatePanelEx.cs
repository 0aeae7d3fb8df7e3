/*
 * UpdatePanel whose rendered outer element receives CssClass as its class attribute.
 */
using System.Web.UI;

namespace Evdevo.BrisaRa
{
  public class UpdatePanelEx : UpdatePanel
  {
    public string CssClass { get; set; }

    protected override void Render(HtmlTextWriter writer)
    {
      writer.AddAttribute(HtmlTextWriterAttribute.Class, CssClass);
      base.Render(writer);
    }
  }
}
