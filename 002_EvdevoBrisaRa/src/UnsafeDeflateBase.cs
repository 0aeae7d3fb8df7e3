/*
 * Wraps a native deflate stream held as a struct field, with subclasses supplying the native
 * initialize, process and end calls. Callers give input through SetInput, then call Process
 * repeatedly with an output buffer. Each call pins the buffers, points the stream at them, runs
 * one step and keeps the unconsumed input tail for the next call. The stream is initialized on the
 * first Process call and ended on dispose or finalization.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Evdevo.BrisaRa
{
    public abstract class UnsafeDeflateBase: IDeflateBase, IDisposable
    {
        /// <summary>
        /// Stands in for a null or empty buffer so that fixed always has an element to pin; in that
        /// case it is passed with a zero available count.
        /// </summary>
        private static readonly byte[] DummyBuffer = new byte[1];

        private byte[] version;
        private int streamSize;
        private NativeDeflateStream nativeDeflateStream;
        private ArraySegment<byte> input;

        protected abstract unsafe int Initialize(NativeDeflateStream* strm, byte* version, int streamSize);
        protected abstract unsafe int Process(NativeDeflateStream* strm, DeflaterFlushType flushType);
        protected abstract unsafe int End(NativeDeflateStream* strm);

        ~UnsafeDeflateBase()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected unsafe void Dispose(bool disposing)
        {
            if (IsInitialized)
            {
                fixed (NativeDeflateStream* ptr = &nativeDeflateStream)
                {
                    End(ptr);
                }
            }
        }

        public unsafe int Process(byte[] buffer, int offset, int count, DeflaterFlushType flushType)
        {
            // The native stream is set up on the first Process call rather than at construction.
            if (!IsInitialized) Initialize();

            byte[] outBuffer = (buffer == null || buffer.Length == 0) ? DummyBuffer : buffer;
            byte[] inBuffer = (input.Array == null || input.Array.Length == 0) ? DummyBuffer : input.Array;

            fixed (NativeDeflateStream* ptr1 = &nativeDeflateStream)
            {
                fixed (byte* ptr2 = &outBuffer[(buffer == null) ? 0 : offset])
                {
                    fixed (byte* ptr3 = &inBuffer[(input.Array == null) ? 0 : input.Offset])
                    {
                        // These pointers are set anew on every call because pinning ends when the
                        // fixed blocks close.
                        nativeDeflateStream.next_out = ptr2;
                        nativeDeflateStream.avail_out = (uint)count;
                        nativeDeflateStream.next_in = ptr3;
                        nativeDeflateStream.avail_in = (uint)input.Count;

                        int result = Process(ptr1, flushType);
                        if (result != 0 && result != -5)
                        {
                            throw new InvalidOperationException("Error from deflate: " + result);
                        }

                        // Keeps only the unconsumed tail: offset 10, count 100 and 30 bytes left
                        // gives a new segment starting at 80 with length 30.
                        if (nativeDeflateStream.avail_in == 0) input = default(ArraySegment<byte>);
                        else input = new ArraySegment<byte>(input.Array, input.Offset + input.Count - (int)nativeDeflateStream.avail_in, (int)nativeDeflateStream.avail_in);
                    }
                }
            }

            // Returns the bytes written: a count of 64 with 14 left unused returns 50.
            return count - (int)nativeDeflateStream.avail_out;
        }

        public void SetInput(byte[] buffer, int offset, int count)
        {
            Extensions.AssertArgumentNonNull(buffer);

            input = new ArraySegment<byte>(buffer, offset, count);
        }

        public bool NeedsInput
        {
            get { return input.Count == 0; }
        }

        protected bool IsInitialized
        {
            // A non-null version array marks the stream as initialized, and Initialize sets it
            // before making the native call.
            get { return version != null; }
        }

        protected virtual unsafe void Initialize()
        {
            version = Encoding.ASCII.GetBytes("1.2.3");
            streamSize = Marshal.SizeOf(typeof(NativeDeflateStream));

            fixed (NativeDeflateStream* ptr1 = &nativeDeflateStream)
            {
                fixed (byte* ptr2 = version)
                {
                    Initialize(ptr1, ptr2, streamSize);
                }
            }
        }
    }
}
