/*
 * Describes a locked pixel region: layout, size, row stride and data pointer.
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

		IntPtr Data { get; }
	}
}
