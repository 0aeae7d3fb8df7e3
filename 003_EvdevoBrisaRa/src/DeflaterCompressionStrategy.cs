/*
 * Compression strategies chosen by number; Default is zero, the others one to four.
 */
namespace Evdevo.BrisaRa
{
  public enum DeflaterCompressionStrategy
  {
    Filtered = 1,
    HuffmanOnly = 2,
    Rle = 3,
    Fixed = 4,
    Default = 0
  }
}
