using System;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Owns a native handle and releases it once, with the function given, on Dispose or, failing
    /// that, on finalization.
    /// </summary>
    public sealed class HandleMinder : IDisposable
    {
        IntPtr handle;
        readonly Func<IntPtr, bool> releaseFunc;

        HandleMinder(IntPtr handle, Func<IntPtr, bool> releaseFunc)
        {
            this.handle = handle;
            this.releaseFunc = releaseFunc;
        }

        ~HandleMinder()
        {
            this.Release();
        }

        public static HandleMinder CreateWithFunc(IntPtr handle, Func<IntPtr, bool> releaseFunc)
        {
            return new HandleMinder(handle, releaseFunc.AssertArgumentNonNull());
        }

        public static explicit operator IntPtr(HandleMinder handleMinder)
        {
            return handleMinder.handle;
        }

        public void Dispose()
        {
            this.Release();
            GC.SuppressFinalize(this);
        }

        void Release()
        {
            if (this.handle != IntPtr.Zero)
            {
                this.releaseFunc(this.handle);
                this.handle = IntPtr.Zero;
            }
        }
    }
}
