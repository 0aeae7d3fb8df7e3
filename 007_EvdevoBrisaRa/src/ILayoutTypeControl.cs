/*
 * Lets a control report whether it uses Normal or Compact layout.
 */
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  public interface ILayoutTypeControl
  {
    LayoutType LayoutType { get; }
  }
}
