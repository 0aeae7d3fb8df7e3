/*
 * Lets a control compute the Size it needs for a proposed Size.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  public interface IMeasureSizeControl
  {
    Size MeasureSize(Size proposedSize);
  }
}
