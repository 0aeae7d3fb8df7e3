using System;
using System.IO;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// A stream with no length or position: subclasses give Read or Write, or both.
    /// </summary>
    public abstract class UnseekableStream : Stream
    {
        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public override void Flush() { }
    }

    public abstract class ReadOnlyStream : UnseekableStream
    {
        public override bool CanWrite { get { return false; } }
        public abstract override int Read(byte[] buffer, int offset, int count);
    }

    public abstract class WriteOnlyStream : UnseekableStream
    {
        public override bool CanRead { get { return false; } }
        public abstract override void Write(byte[] buffer, int offset, int count);
    }

    /// <summary>
    /// Calls Dispose(true) from Dispose, and Dispose(false) from the finalizer when Dispose was
    /// never called.
    /// </summary>
    public abstract class FinalizeDisposable : IDisposable
    {
        ~FinalizeDisposable()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract void Dispose(bool disposing);
    }
}
