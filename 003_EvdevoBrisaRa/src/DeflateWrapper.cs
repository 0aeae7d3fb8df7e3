/*
 * Framing around deflate data: none, a zlib wrapper or a gzip wrapper.
 */
namespace Evdevo.BrisaRa
{
    public enum DeflateWrapper
    {
        None,
        Zlib,
        Gzip
    }
}
