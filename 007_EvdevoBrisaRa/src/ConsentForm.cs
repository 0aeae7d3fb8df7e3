/*
 * Builds a fixed-size dialog that asks the user whether to consent to the named host, with the
 * prompt on one row and the consent and refuse buttons beneath it.
 */
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  public class ConsentForm:
    BaseForm
  {
    /// <summary>
    /// Both buttons use this width, so they render the same size.
    /// </summary>
    const int ButtonWidth = 140;

    public ConsentForm(string hostName)
    {
      MinimizeBox = MaximizeBox = false;
      FormBorderStyle = FormBorderStyle.FixedDialog;

      Label promptLabel = new Label
      {
        Dock = DockStyle.Fill,
        Text = ClientConstants.Resources.TryFormatString("ConsentHostLabelFormat", hostName)
      };

      Button consentButton = new Button
      {
        Width = ButtonWidth,
        Text = ClientConstants.Resources.GetString("ConsentHostConsentButtonText")
      };

      Button refuseButton = new Button
      {
        Width = ButtonWidth,
        Text = ClientConstants.Resources.GetString("ConsentHostRefuseButtonText")
      };

      // Under standard WinForms form behavior, Enter clicks consent and Escape clicks refuse.
      AcceptButton = consentButton;
      CancelButton = refuseButton;

      this.AddStandardButtonHandlers();

      // Each inner array is one row, and the empty panel only spaces the two buttons apart.
      this.AddStackPanelsAndSizeForm(
        320, 
        8,
        new Control[][]
        {
          new Control[]
          {
            promptLabel 
          },
          new Control[]
          {
            consentButton,
            new Panel { Width = 8 },
            refuseButton
          }
        });
    }
  }
}
