/*
 * Decompresses through the native zlib functions, mapping the base class's Initialize, Process and
 * End overrides to inflateInit2_, inflate and inflateEnd.
 */
using System.Runtime.InteropServices;

namespace Evdevo.BrisaRa
{
    public class WindowsInflater : WindowsDeflateBase
    {
        [DllImport(WindowsDeflateBase.LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static unsafe extern int inflateInit2_(NativeDeflateStream* strm, int windowBits, byte* version, int stream_size);

        [DllImport(WindowsDeflateBase.LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static unsafe extern int inflate(NativeDeflateStream* strm, DeflaterFlushType flush);

        [DllImport(WindowsDeflateBase.LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static unsafe extern int inflateEnd(NativeDeflateStream* strm);

        public WindowsInflater(bool supportZlibWrapper)
            : base()
        {
            // Assigned before base.Initialize() because the Initialize override reads it.
            this.ZlibWrapperFlag = supportZlibWrapper;

            base.Initialize();
        }

        protected override unsafe int Initialize(NativeDeflateStream* strm, byte* version, int streamSize)
        {
            // Window bits 15 expects zlib-wrapped input with a 32 KB window; -15 expects raw
            // deflate data, so this flag must match how the data was compressed.
            return inflateInit2_(strm, 15 * (this.ZlibWrapperFlag ? 1 : -1), version, streamSize);
        }

        protected override unsafe int Process(NativeDeflateStream* strm, DeflaterFlushType flushType)
        {
            return inflate(strm, flushType);
        }

        protected override unsafe int End(NativeDeflateStream* strm)
        {
            return inflateEnd(strm);
        }
    }
}
