/*
 * Shows a fixed status title bar above two text lines, a bold heading and a smaller description.
 * Both lines are filled on each UI update from the endpoint status in the service dictionary found
 * on an ancestor.
 */
namespace Evdevo.BrisaRa {
  using System;
  using System.Collections.Generic;
  using System.Windows.Forms;
  using System.Drawing;

  public class StatusInfoPanel : StackLayoutPanel, IUpdateUserInterface {

    LabelPanel titleLabel;
    LabelPanel descriptionLabel;
    public StatusInfoPanel() {
      BorderEdges = BorderEdges.Inner;
      // A fixed preferred width of 300 px.
      PreferredWidth = 300;
    }
    protected override Control[] CreateChildControls() {
      StackLayoutPanel stackLayoutPanel = new StackLayoutPanel() { Padding = new Padding(10)};
      stackLayoutPanel.Controls.AddRange(new Control[] {
        titleLabel = new LabelPanel() {Font = new Font(WindowsConstants.DefaultFontFamily, 10f, FontStyle.Bold), ClampPreferredSize = true}, descriptionLabel = new LabelPanel() { Font = new Font(WindowsConstants.DefaultFontFamily, 8f, FontStyle.Regular), ClampPreferredSize = true}
      });

      // The bar text comes from resources once at creation; only the two inner labels change
      // afterwards.
      return new Control[] {
        new LabelPanel { Text = ClientResources.GetString("InfoPanelStatusTitleText"), Font=new Font(WindowsConstants.DefaultFontFamily, 13f, FontStyle.Bold), BackColor = Theme.InfoPanelTitleBackColor, ForeColor = Theme.InfoPanelTitleForeColor , ClampPreferredSize = true }, stackLayoutPanel
      };
    }
    void IUpdateUserInterface.UpdateUserInterface() {
      IDictionary<Type, object> services = this.GetServiceFromAncestors<IDictionary<Type, object>>();
      // The same status is read twice: true gives the heading form and false gives the description
      // form.
      titleLabel.Text = services.GetEndPointStatusString(true);
      descriptionLabel.Text = services.GetEndPointStatusString(false);
    }
  }
}
