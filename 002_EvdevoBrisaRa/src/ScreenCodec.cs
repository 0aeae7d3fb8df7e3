/*
 * Base for codecs that move a bitmap region to and from a byte stream one row at a time, with
 * per-row length derived from width and bits per pixel.
 */
using System.IO;
namespace Evdevo.BrisaRa
{
	public abstract class ScreenCodec : PixelInfo
	{
		protected int MaxWidth { get; private set; }

		protected virtual int RowPadding
		{
			get
			{
				return 0;
			}
		}

		protected int MaxRowLength
		{
			get
			{
				return this.GetRowLength(this.MaxWidth);
			}
		}

		public abstract void Encode(IBitmapData bitmapData, Stream stream);

		public abstract void Decode(IBitmapData bitmapData, Stream stream);

		public ScreenCodec(int bitsPerPixel, int bitsPerChannel, int maxWidth) : base(bitsPerPixel, bitsPerChannel)
		{
			this.MaxWidth = maxWidth;
		}

		protected int GetRowLength(int width)
		{
			// Adds the subclass padding; for example 24 bits and width 10 give 30 + 1 = 31 bytes.
			return (width * base.BitsPerPixel).DivUp(8) + this.RowPadding;
		}
	}
}
