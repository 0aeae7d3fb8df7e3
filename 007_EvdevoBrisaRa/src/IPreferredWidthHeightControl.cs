/*
 * Lets a control expose its preferred width and height as separate integers.
 */
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  public interface IPreferredWidthHeightControl
  {
    int PreferredWidth { get; }
    int PreferredHeight { get; }
  }
}
