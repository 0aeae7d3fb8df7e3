/*
 * Flush modes passed to a multi-call coder's Process, numbered zero through five as in zlib.
 */
namespace Evdevo.BrisaRa
{
    public enum CoderFlushType
    {
        None = 0,
        Partial = 1,
        Sync = 2,
        Full = 3,
        Finish = 4,
        Block = 5
    }
}
