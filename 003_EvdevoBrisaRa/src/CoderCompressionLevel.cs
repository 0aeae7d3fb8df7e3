/*
 * Compression levels for a coder; the values match zlib's levels, where -1 picks its default.
 */
namespace Evdevo.BrisaRa
{
    public enum CoderCompressionLevel
    {
        None = 0,
        BestSpeed = 1,
        BestCompression = 9,
        Default = -1
    }
}
