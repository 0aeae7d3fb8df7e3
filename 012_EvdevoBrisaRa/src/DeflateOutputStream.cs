/*
 * Compresses the bytes written to it with a deflate encoder and writes the compressed result to an
 * inner stream. Every write, flush and dispose goes through Deflate, which runs one encoder pass
 * into a reused 4096-byte output buffer and copies whatever that pass produced to the inner
 * stream. Write passes the caller's bytes as input. Flush and Dispose pass an empty input with a
 * sync or finish flag and repeat until a pass yields nothing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;


namespace Evdevo.BrisaRa
{
    public class DeflateOutputStream : WriteOnlyStream
    {
        public DeflateOutputStream(Stream innerStream, DeflateWrapper wrapper) { this.innerStream = innerStream.AssertArgumentNonNull(); this.deflater = new DeflateEncoder(CoderCompressionLevel.Any, CoderCompressionStrategy.None, wrapper); }


        public long TotalInputByteCount { get { return this.deflater.TotalInputByteCount; } }
        public long TotalOutputByteCount { get { return this.deflater.TotalOutputByteCount; } }

        /// <summary>
        /// The encoder may take only part of the input in one pass, because each pass can emit at
        /// most 4096 bytes. The loop repeats until the segment reports nothing left. Because it is
        /// a do-while, a zero count still runs one pass.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            var bufferSegment = new BufferSegment(buffer, offset, count);
            do
                this.Deflate(bufferSegment);
            while (bufferSegment.RemainingCount != 0);
        }

        public override void Flush()
        {
            var inputBufferSegment = new BufferSegment(0);
            // One pass may not fit all pending output into the 4096-byte buffer, so the sync flush
            // repeats until Deflate reports an empty pass.
            while (this.Deflate(inputBufferSegment, CoderFlushType.SyncFlush)) { }
        }

        protected override void Dispose(bool disposing)
        {
            // Before the inner stream and encoder are disposed, a finishing pass writes what the
            // encoder holds and the final block, repeated until a pass produces no output.
            if (disposing)
                while (this.Deflate(new BufferSegment(0), CoderFlushType.Finish)) { }

            base.Dispose(disposing);

            if (disposing)
            {
                this.innerStream.Dispose();
                this.deflater.Dispose();
                this.outputBuffer = null;
            }
        }

        /// <summary>
        /// Returns true only when the pass produced output. The Flush and Dispose loops depend on
        /// this to stop.
        /// </summary>
        bool Deflate(BufferSegment inputBuffer, CoderFlushType flushType = CoderFlushType.None)
        {
            if (this.outputBuffer == null)
                this.outputBuffer = new BufferSegment(new byte[4096]);
            // The same output array is reused on every pass. It is reset first so that the
            // completed range written below covers only this pass's output.
            this.outputBuffer.AdvanceToStart();

            this.deflater.Process(inputBuffer, this.outputBuffer, flushType);

            if (this.outputBuffer.CompletedCount == 0)
                return false;

            this.innerStream.Write(this.outputBuffer.Buffer, this.outputBuffer.CompletedOffset, this.outputBuffer.CompletedCount);
            return true;
        }

        BufferSegment outputBuffer;
        DeflateEncoder deflater;
        Stream innerStream;
    }
}
