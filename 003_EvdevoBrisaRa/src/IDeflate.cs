using System;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// A deflater over array segments: each call takes from the input and writes to the output,
    /// advancing both segments' offsets by what it used.
    /// </summary>
    public interface IDeflate : IDisposable
    {
        void Process(ref ArraySegment<byte> inputBuffer, ref ArraySegment<byte> outputBuffer, DeflaterFlushType flushType);
    }
}
