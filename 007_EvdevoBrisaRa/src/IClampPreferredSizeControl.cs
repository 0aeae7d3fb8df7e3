/*
 * A read-only flag a control exposes about clamping its preferred size.
 */
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  public interface IClampPreferredSizeControl
  {
    bool ClampPreferredSize { get; }
  }
}
