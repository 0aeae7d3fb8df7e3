/*
 * Drives an IDeflate over one input segment by handing it a fresh output buffer on each call and
 * collecting the written parts, stopping once a call writes nothing.
 */
using System;
using System.Collections.Generic;

namespace Evdevo.BrisaRa
{
    public static class DeflateExtensions
    {
        public static IList<ArraySegment<Byte>> Process(IDeflate deflater, ref ArraySegment<Byte> inputBuffer, DeflaterFlushType flushType, int outputBufferSize = 2048)
        {
            Extensions.AssertArgumentNonNull(deflater);

            List<ArraySegment<Byte>> outputBuffers = new List<ArraySegment<Byte>>(4);

            while (true)
            {
                ArraySegment<Byte> outputBuffer = new ArraySegment<Byte>(new Byte[outputBufferSize]);

                deflater.Process(ref inputBuffer, ref outputBuffer, flushType);

                // An unchanged Count means nothing was written, so the loop ends and this empty
                // buffer is dropped.
                if (outputBuffer.Count == outputBufferSize)
                {
                    break;
                }

                // The written bytes run from 0 to the advanced Offset; for example, Offset 512
                // keeps 512 of 2048 bytes.
                outputBuffers.Add(new ArraySegment<Byte>(outputBuffer.Array, 0, outputBuffer.Offset));
            }

            return outputBuffers;
        }
    }
}
