using System;
using System.Runtime.InteropServices;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// A bitmap in a managed buffer pinned for its lifetime, rows padded to whole 32-bit words.
    /// AcquireBits hands out the region asked for, which points into this buffer.
    /// </summary>
    public class RawBitmap : IBlittable, IBitmapData
    {
        readonly byte[] pixels;
        GCHandle pixelsHandle;

        public RawBitmap(PixelModel pixelModel, int width, int height)
        {
            this.PixelModel = pixelModel.AssertArgumentNonNull();
            this.Width = width;
            this.Height = height;
            this.Stride = (width * pixelModel.BitsPerPixel + 31) / 32 * 4;
            this.pixels = new byte[this.Stride * height];
            this.pixelsHandle = GCHandle.Alloc(this.pixels, GCHandleType.Pinned);
        }

        ~RawBitmap()
        {
            this.pixelsHandle.Free();
        }

        public PixelModel PixelModel { get; private set; }

        public int Width { get; private set; }

        public int Height { get; private set; }

        public int Stride { get; private set; }

        public IntPtr Scan0
        {
            get { return this.pixelsHandle.AddrOfPinnedObject(); }
        }

        public IBitmapData AcquireBits(CoreRect bounds)
        {
            return new BitmapRegion(this, bounds);
        }

        public void ReleaseBits(IBitmapData bitmapData)
        {
        }

        class BitmapRegion : IBitmapData
        {
            public BitmapRegion(RawBitmap bitmap, CoreRect bounds)
            {
                this.PixelModel = bitmap.PixelModel;
                this.Width = bounds.Width;
                this.Height = bounds.Height;
                this.Stride = bitmap.Stride;
                this.Scan0 = bitmap.Scan0 + bounds.Y * bitmap.Stride + bounds.X * bitmap.PixelModel.BytesPerPixel;
            }

            public PixelModel PixelModel { get; private set; }
            public int Width { get; private set; }
            public int Height { get; private set; }
            public int Stride { get; private set; }
            public IntPtr Scan0 { get; private set; }
        }
    }
}
