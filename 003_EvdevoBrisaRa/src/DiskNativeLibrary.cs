using System;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// A native library loaded from a file path (or a name the platform loader searches for); the
    /// platform toolkit supplies the load and symbol lookup calls. The library stays loaded for the
    /// life of the process.
    /// </summary>
    public abstract class DiskNativeLibrary : INativeLibrary
    {
        readonly IntPtr libraryHandle;

        protected DiskNativeLibrary(string libraryPath)
        {
            this.libraryHandle = this.TryLoadNativeLibrary(libraryPath.AssertArgumentNonNull());

            if (this.libraryHandle == IntPtr.Zero)
                throw new DllNotFoundException("Unable to load native library: " + libraryPath);
        }

        protected abstract IntPtr TryLoadNativeLibrary(string libraryPath);

        protected abstract IntPtr TryGetProcedureAddress(IntPtr libraryHandle, string procedureName);

        public IntPtr TryGetProcedureAddress(string procedureName)
        {
            return this.TryGetProcedureAddress(this.libraryHandle, procedureName);
        }
    }
}
