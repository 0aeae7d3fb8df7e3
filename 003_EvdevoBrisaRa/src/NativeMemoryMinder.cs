using System;
using System.Runtime.InteropServices;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Owns a block of native memory of a fixed size, zero-filled when asked, and frees it on
    /// Dispose or, failing that, on finalization.
    /// </summary>
    public sealed class NativeMemoryMinder : IDisposable
    {
        IntPtr pointer;

        public NativeMemoryMinder(bool zeroFill, int size)
        {
            this.pointer = Marshal.AllocHGlobal(size);
            this.Size = size;

            if (zeroFill)
            {
                for (int i = 0; i < size; i++)
                    Marshal.WriteByte(this.pointer, i, 0);
            }
        }

        ~NativeMemoryMinder()
        {
            this.Free();
        }

        public IntPtr Pointer
        {
            get { return this.pointer; }
        }

        public int Size { get; private set; }

        public void Dispose()
        {
            this.Free();
            GC.SuppressFinalize(this);
        }

        void Free()
        {
            if (this.pointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this.pointer);
                this.pointer = IntPtr.Zero;
            }
        }
    }
}
