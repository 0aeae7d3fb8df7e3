using System;
using System.Runtime.InteropServices;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// The Video for Windows calls (avifil32, winmm) the screen recorder writes its file with, and
    /// the gdi32 calls behind NativeBitmap.
    /// </summary>
    public static class HostNativeMethods
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct AVISTREAMINFO
        {
            public uint fccType;
            public uint fccHandler;
            public uint dwFlags;
            public uint dwCaps;
            public ushort wPriority;
            public ushort wLanguage;
            public uint dwScale;
            public uint dwRate;
            public uint dwStart;
            public uint dwLength;
            public uint dwInitialFrames;
            public uint dwSuggestedBufferSize;
            public uint dwQuality;
            public uint dwSampleSize;
            public RECT rcFrame;
            public uint dwEditCount;
            public uint dwFormatChangeCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public ushort[] szName;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct AVICOMPRESSOPTIONS
        {
            public uint fccType;
            public uint fccHandler;
            public uint dwKeyFrameEvery;
            public uint dwQuality;
            public uint dwBytesPerSecond;
            public uint dwFlags;
            public IntPtr lpFormat;
            public uint cbFormat;
            public IntPtr lpParms;
            public uint cbParms;
            public uint dwInterleaveEvery;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFO
        {
            public BITMAPINFOHEADER bmiHeader;
            public int bmiColors;
        }

        [DllImport("avifil32")]
        public static extern void AVIFileInit();

        [DllImport("avifil32")]
        public static extern void AVIFileExit();

        [DllImport("avifil32", CharSet = CharSet.Unicode, EntryPoint = "AVIFileOpenW")]
        public static extern int AVIFileOpen(out IntPtr ppfile, string szFile, int uMode, int pclsidHandler);

        [DllImport("avifil32")]
        public static extern int AVIFileCreateStream(IntPtr pfile, out IntPtr ppavi, ref AVISTREAMINFO psi);

        [DllImport("avifil32")]
        public static extern int AVIMakeCompressedStream(out IntPtr ppsCompressed, IntPtr psSource, ref AVICOMPRESSOPTIONS lpOptions, IntPtr pclsidHandler);

        [DllImport("avifil32")]
        public static extern int AVIStreamSetFormat(IntPtr pavi, int lPos, ref BITMAPINFO lpFormat, int cbFormat);

        [DllImport("avifil32")]
        public static extern int AVIStreamWrite(IntPtr pavi, int lStart, int lSamples, IntPtr lpBuffer, int cbBuffer, int dwFlags, int plSampWritten, int plBytesWritten);

        [DllImport("avifil32")]
        public static extern int AVIStreamRelease(IntPtr pavi);

        [DllImport("avifil32")]
        public static extern int AVIFileRelease(IntPtr pfile);

        [DllImport("winmm", CharSet = CharSet.Ansi)]
        public static extern uint mmioStringToFOURCC(string sz, int uFlags);

        [DllImport("gdi32")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32")]
        public static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO pbmi, uint iUsage, out IntPtr ppvBits, IntPtr hSection, uint dwOffset);

        [DllImport("gdi32")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);

        [DllImport("gdi32")]
        public static extern bool DeleteObject(IntPtr ho);

        [DllImport("gdi32")]
        public static extern bool DeleteDC(IntPtr hdc);
    }

    /// <summary>
    /// A GDI DIB section selected into its own device context, so it can be both written as pixels
    /// and drawn on with GDI. Rows run bottom-up unless made top-down.
    /// </summary>
    public class NativeBitmap : IBlittable, IDisposable
    {
        IntPtr bitmapHandle;
        IntPtr previousObjectHandle;

        NativeBitmap() { }

        ~NativeBitmap()
        {
            Dispose(false);
        }

        public static HostNativeMethods.BITMAPINFO GetBitmapInfo(int bitsPerPixel, int width, int height, bool topDown)
        {
            var bitmapInfo = new HostNativeMethods.BITMAPINFO();
            bitmapInfo.bmiHeader.biSize = Marshal.SizeOf(typeof(HostNativeMethods.BITMAPINFOHEADER));
            bitmapInfo.bmiHeader.biWidth = width;
            bitmapInfo.bmiHeader.biHeight = topDown ? -height : height;
            bitmapInfo.bmiHeader.biPlanes = 1;
            bitmapInfo.bmiHeader.biBitCount = (short)bitsPerPixel;
            bitmapInfo.bmiHeader.biSizeImage = (width * bitsPerPixel + 31) / 32 * 4 * height;
            return bitmapInfo;
        }

        public static NativeBitmap CreateBitmap(HostNativeMethods.BITMAPINFO bitmapInfo)
        {
            var nativeBitmap = new NativeBitmap();
            nativeBitmap.Width = bitmapInfo.bmiHeader.biWidth;
            nativeBitmap.Height = Math.Abs(bitmapInfo.bmiHeader.biHeight);
            nativeBitmap.TopDown = bitmapInfo.bmiHeader.biHeight < 0;
            nativeBitmap.PixelModel = new BgrPixelModel24(bitmapInfo.bmiHeader.biBitCount);
            nativeBitmap.RowWidthBytes = (nativeBitmap.Width * bitmapInfo.bmiHeader.biBitCount + 31) / 32 * 4;

            try
            {
                nativeBitmap.DeviceContextHandle = HostNativeMethods.CreateCompatibleDC(IntPtr.Zero);
                IntPtr bits;
                nativeBitmap.bitmapHandle = HostNativeMethods.CreateDIBSection(nativeBitmap.DeviceContextHandle, ref bitmapInfo, 0, out bits, IntPtr.Zero, 0);
                if (nativeBitmap.bitmapHandle == IntPtr.Zero)
                    throw new OutOfMemoryException();
                nativeBitmap.Data = bits;
                nativeBitmap.previousObjectHandle = HostNativeMethods.SelectObject(nativeBitmap.DeviceContextHandle, nativeBitmap.bitmapHandle);
            }
            catch
            {
                nativeBitmap.Dispose();
                throw;
            }

            return nativeBitmap;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public bool TopDown { get; private set; }
        public PixelModel PixelModel { get; private set; }
        public int RowWidthBytes { get; private set; }
        public IntPtr Data { get; private set; }
        public IntPtr DeviceContextHandle { get; private set; }

        IntPtr GetRowPointer(int y)
        {
            return Data + (TopDown ? y : Height - 1 - y) * RowWidthBytes;
        }

        public IBitmapData AcquireBits(CoreRect bounds)
        {
            return new Bits
            {
                PixelModel = PixelModel,
                Width = bounds.Width,
                Height = bounds.Height,
                Stride = TopDown ? RowWidthBytes : -RowWidthBytes,
                Scan0 = GetRowPointer(bounds.Y) + bounds.X * PixelModel.BytesPerPixel
            };
        }

        public void ReleaseBits(IBitmapData bitmapData)
        {
        }

        public unsafe void MoveBits(CorePoint fromLocation, CorePoint toLocation, CoreSize size)
        {
            var count = size.Width * PixelModel.BytesPerPixel;
            var row = new byte[count];

            // Rows are taken in the order that reads each source row before it is overwritten.
            for (int i = 0; i < size.Height; i++)
            {
                var y = toLocation.Y > fromLocation.Y ? size.Height - 1 - i : i;
                Marshal.Copy(GetRowPointer(fromLocation.Y + y) + fromLocation.X * PixelModel.BytesPerPixel, row, 0, count);
                Marshal.Copy(row, 0, GetRowPointer(toLocation.Y + y) + toLocation.X * PixelModel.BytesPerPixel, count);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (previousObjectHandle != IntPtr.Zero)
                HostNativeMethods.SelectObject(DeviceContextHandle, previousObjectHandle);
            if (bitmapHandle != IntPtr.Zero)
                HostNativeMethods.DeleteObject(bitmapHandle);
            if (DeviceContextHandle != IntPtr.Zero)
                HostNativeMethods.DeleteDC(DeviceContextHandle);

            previousObjectHandle = bitmapHandle = DeviceContextHandle = IntPtr.Zero;
        }

        class Bits : IBitmapData
        {
            public PixelModel PixelModel { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public int Stride { get; set; }
            public IntPtr Scan0 { get; set; }
        }
    }
}
