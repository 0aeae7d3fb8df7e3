/*
 * Compresses through the native zlib functions, implementing the base class's Initialize, Process
 * and End overrides with deflateInit2_, deflate and deflateEnd, configured by level, strategy and
 * wrapper choice.
 */
using System.Runtime.InteropServices;

namespace Evdevo.BrisaRa
{
    public class WindowsDeflater : WindowsDeflateBase
    {
        [DllImport(WindowsDeflateBase.LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static unsafe extern int deflateInit2_(NativeDeflateStream* strm, int level, int method, int windowBits, int memLevel, int strategy, byte* version, int stream_size);

        [DllImport(WindowsDeflateBase.LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static unsafe extern int deflate(NativeDeflateStream* strm, int flush);

        [DllImport(WindowsDeflateBase.LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static unsafe extern int deflateEnd(NativeDeflateStream* strm);

        DeflaterCompressionLevel compressionLevel;
        DeflaterCompressionStrategy compressionStrategy;

        public WindowsDeflater(DeflaterCompressionLevel compressionLevel, DeflaterCompressionStrategy compressionStrategy, bool includeZlibWrapper)
            : base()
        {
            // These three are assigned before base.Initialize() runs, because the Initialize
            // override reads all of them.
            this.compressionLevel = compressionLevel;
            this.compressionStrategy = compressionStrategy;
            this.ZlibWrapperFlag = includeZlibWrapper;

            base.Initialize();
        }

        protected override unsafe int Initialize(NativeDeflateStream* nds, byte* version, int streamSize)
        {
            // Method 8 is deflate; window bits 15 selects a 32 KB window with the zlib wrapper,
            // and -15 the same window as raw deflate. memLevel 9 uses the most memory for speed.
            // Level and strategy pass through as their enum values.
            return deflateInit2_(nds, (int)this.compressionLevel, 8, 15 * (this.ZlibWrapperFlag ? 1 : -1), 9, (int)this.compressionStrategy, version, streamSize);
        }

        protected override unsafe int Process(NativeDeflateStream* strm, DeflaterFlushType flushType)
        {
            return deflate(strm, (int)flushType);
        }

        protected override unsafe int End(NativeDeflateStream* strm)
        {
            return deflateEnd(strm);
        }
    }
}
