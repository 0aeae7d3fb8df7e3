/*
 * Shared base for the native zlib wrappers: it loads the native library once through a static
 * field and holds whether streams use the zlib wrapper or raw deflate.
 */
using System.Runtime.InteropServices;

namespace Evdevo.BrisaRa
{
    public abstract class WindowsDeflateBase : UnsafeDeflateBase
    {
        protected const string LibraryName = "sczlib";

        static NativeLibrary nativeDeflateLibrary = NativeLibrary.Load(
            LibraryName,
            typeof(WindowsDeflateBase).Assembly,
            "Evdevo.BrisaRa.Properties.zlib{0}.dll.gz",
            true);

        bool includeZlibWrapper;

        protected bool ZlibWrapperFlag
        {
            get { return this.includeZlibWrapper; }
            set { this.includeZlibWrapper = value; }
        }

        protected WindowsDeflateBase()
            : base()
        {
        }
    }
}
