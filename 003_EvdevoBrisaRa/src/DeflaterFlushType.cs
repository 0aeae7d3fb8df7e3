/*
 * Flush modes passed to Process, numbered from zero (none) to five (block).
 */
namespace Evdevo.BrisaRa
{
  public enum DeflaterFlushType
  {
    None = 0,
    Partial = 1,
    Sync = 2,
    Full = 3,
    Finish = 4,
    Block = 5
  }
}
