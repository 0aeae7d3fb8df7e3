/*
 * Compression strategies for a coder, numbered as in zlib, with Default equal to zero.
 */
namespace Evdevo.BrisaRa
{
    public enum CoderCompressionStrategy
    {
        Filtered = 1,
        HuffmanOnly = 2,
        Rle = 3,
        Fixed = 4,
        Default = 0
    }
}
