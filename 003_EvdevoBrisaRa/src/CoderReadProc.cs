/*
 * Read callback for a single-call coder, which gets a raw byte pointer and a count and returns an
 * int.
 */
namespace Evdevo.BrisaRa
{
    public unsafe delegate int CoderReadProc(byte* data, int count);
}
