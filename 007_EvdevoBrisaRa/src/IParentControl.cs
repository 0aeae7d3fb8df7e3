/*
 * Lets a control enumerate the controls it treats as its children.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  public interface IParentControl
  {
    IEnumerable<Control> GetChildControls();
  }
}
