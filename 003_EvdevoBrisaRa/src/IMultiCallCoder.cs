/*
 * Incremental coder: each Process call takes input and fills output under a flush mode, and
 * reports how many bytes it took and produced.
 */
using System;

namespace Evdevo.BrisaRa
{
    public interface IMultiCallCoder : ICoder, IDisposable
    {
        unsafe CoderProcessResult Process(byte* inputData, int inputCount, byte* outputData, int outputCount, CoderFlushType flushType, out int inputTaken, out int outputProduced);
    }
}
