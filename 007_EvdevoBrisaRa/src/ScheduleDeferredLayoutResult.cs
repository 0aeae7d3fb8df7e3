/*
 * Outcome of a deferred layout request: scheduled, performed immediately, or discarded.
 */
namespace Evdevo.BrisaRa
{
  public enum ScheduleDeferredLayoutResult
  {
    Scheduled = 0,

    Immediate = 1,

    Discard = 2,
  }
}
