/*
 * Write callback through which a single-call coder hands over output as a pointer and a byte
 * count.
 */
namespace Evdevo.BrisaRa
{
    public unsafe delegate void CoderWriteProc(byte* data, int count);
}
