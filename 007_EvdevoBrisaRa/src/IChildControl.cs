/*
 * Lets a control report the Control it treats as its parent.
 */
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  public interface IChildControl
  {
    Control GetParentControl();
  }
}
