/*
 * Lets a control defer layout, with scheduling reporting Scheduled, Immediate or Discard.
 */
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  public interface IDeferredLayoutControl
  {
    ScheduleDeferredLayoutResult ScheduleDeferredLayout();
    bool IsDeferredLayoutScheduled { get; }
  }
}
