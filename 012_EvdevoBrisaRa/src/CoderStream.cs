/*
 * Wraps an inner stream with a multi-call coder so that bytes written are encoded, or bytes read
 * are decoded, on the way through. Create picks the encoding or decoding subclass from
 * encodeOrDecode, then sets the inner stream, coder and ownership flags, which do not change after
 * that. Each subclass makes its working buffer on first use and keeps it between calls. On dispose
 * the encoder flushes first, and the owned inner stream and coder are disposed after that.
 */
using System;
using System.IO;

namespace Evdevo.BrisaRa
{
    public abstract class CoderStream : UnseekableStream
    {
        /// <summary>
        /// A true encodeOrDecode gives a write-only encoding stream, and false gives a read-only
        /// decoding stream.
        /// </summary>
        public static CoderStream Create(Stream innerStream, ICoder coder, bool encodeOrDecode, bool ownsInnerStream = false, bool ownsCoder = false)
        {
            var coderStream = coder.As<IMultiCallCoder>().SafeNav
            (
                scc =>
                {
                    if (!encodeOrDecode)
                        return new MultiCallDecoderStream();

                    return new MultiCallEncoderStream();
                }
            );

            coderStream.InnerStream = innerStream;
            coderStream.Coder = coder;
            coderStream.OwnsInnerStream = ownsInnerStream;
            coderStream.OwnsCoder = ownsCoder;

            return coderStream;
        }

        public Stream InnerStream { get; private set; }
        public ICoder Coder { get; private set; }
        public bool OwnsInnerStream { get; private set; }
        public bool OwnsCoder { get; private set; }

        /// <summary>
        /// The ownership flags decide which resources are disposed with this stream; the caller
        /// must dispose any resources it did not hand over.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                if (OwnsInnerStream)
                    InnerStream.DisposeQuietly();

                if (OwnsCoder)
                    Coder.DisposeQuietly();
            }
        }

        protected CoderStream()
        {
        }

        private abstract class MultiCallCoderStream : CoderStream
        {
            protected BufferSegment Buffer { get; set; }
        }

        private class MultiCallEncoderStream : MultiCallCoderStream
        {
            public override void Write(byte[] buffer, int offset, int count)
            {
                // Loops until the coder has consumed the whole caller segment, because one Process
                // pass may consume only part of it.
                var inputBuffer = new BufferSegment(buffer, offset, count);
                do
                    Process(inputBuffer, CoderFlushType.None);
                while (inputBuffer.RemainingCount != 0);
            }

            public override void Flush()
            {
                // An empty input with Finish asks the coder to emit whatever it still holds;
                // passes repeat for as long as it keeps returning Ok.
                var inputBuffer = new BufferSegment(0);
                while (Process(inputBuffer, CoderFlushType.Finish)) { }
            }

            private bool Process(BufferSegment inputBuffer, CoderFlushType flushType)
            {
                if (Buffer == null)
                    Buffer = new BufferSegment(new byte[4096]);

                // The 4096-byte buffer is reused for each pass, and only its completed part is
                // written to the inner stream.
                Buffer.AdvanceToStart();
                var coderProcessResult = ((IMultiCallCoder)Coder).Process(inputBuffer, Buffer, flushType);

                if (Buffer.CompletedCount != 0)
                    InnerStream.Write(Buffer.Buffer, Buffer.CompletedOffset, Buffer.CompletedCount);

                // Ok means more passes may be needed; Flush uses this to know when to stop.
                return coderProcessResult == CoderProcessResult.Ok;
            }

            protected override void Dispose(bool disposing)
            {
                // Flushing before base.Dispose writes the final output while an owned inner stream
                // is still open.
                if (disposing)
                    Flush();

                base.Dispose(disposing);
            }

            public override bool CanRead
            {
                get { return false; }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }
        }

        private class MultiCallDecoderStream : MultiCallCoderStream
        {
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (Buffer == null)
                    Buffer = new BufferSegment(new byte[16384], 0, 0);

                var outputBuffer = new BufferSegment(buffer, offset, count);
                // Repeats until the coder returns something other than Ok or produces output, so a
                // read returns at least one byte unless decoding has stopped.
                do
                {
                    // Refills only after the coder has consumed all buffered input; a 0-byte inner
                    // read passes an empty segment to Process.
                    if (Buffer.RemainingCount == 0)
                    {
                        var readAmount = InnerStream.Read(Buffer.Buffer, 0, Buffer.Buffer.Length);
                        Buffer = new BufferSegment(Buffer.Buffer, 0, readAmount);
                    }
                }
                while (((IMultiCallCoder)Coder).Process(Buffer, outputBuffer, CoderFlushType.Finish) == CoderProcessResult.Ok && outputBuffer.CompletedCount == 0);

                // Returns 0 when the coder stops without output, which callers of a Stream take as
                // the end of the stream.
                return outputBuffer.CompletedCount;
            }

            public override bool CanWrite
            {
                get { return false; }
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }

            public override void Flush()
            {
                throw new NotSupportedException();
            }
        }
    }
}
