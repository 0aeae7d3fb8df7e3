/*
 * Compression levels: 0 none, 1 fastest, 9 smallest, -1 default.
 */
namespace Evdevo.BrisaRa
{
  public enum DeflaterCompressionLevel
  {
    None = 0,
    BestSpeed = 1,
    BestCompression = 9,
    Default = -1
  }
}
