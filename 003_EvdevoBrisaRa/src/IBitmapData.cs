/*
 * Describes a pixel buffer by its pixel model, width, height, stride and Scan0 address.
 */
using System;

namespace Evdevo.BrisaRa
{
    public interface IBitmapData
    {
        PixelModel PixelModel { get; }
        int Width { get; }
        int Height { get; }
        int Stride { get; }
        IntPtr Scan0 { get; }
    }
}
