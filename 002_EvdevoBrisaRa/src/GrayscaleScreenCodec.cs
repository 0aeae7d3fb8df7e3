/*
 * Encodes pixels as 4-bit gray levels, two pixels per byte, and decodes them back by writing the
 * same gray level into every channel. Encode builds a weight table on first use, sums the weighted
 * channels of each pixel, packs the nibbles and writes each row to the stream. Decode reads each
 * row with ReadFully and expands every nibble back to a full byte. Both methods reuse one row
 * buffer sized for MaxWidth.
 */
using System;
using System.IO;
namespace Evdevo.BrisaRa
{
	public class GrayscaleScreenCodec : ScreenCodec
	{
		private byte[,] colorTable;
		private byte[] rowBuffer;

		public GrayscaleScreenCodec(int maxWidth) : base(4, 4, maxWidth)
		{
			this.rowBuffer = new byte[base.MaxRowLength];
		}

		public unsafe override void Encode(IBitmapData bitmapData, Stream stream)
		{
			Extensions.AssertArgumentNonNull<IBitmapData>(bitmapData);
			Extensions.AssertArgumentNonNull<Stream>(stream);
			if (this.colorTable == null)
			{
				// The weights apply to channels 0, 1 and 2 in that order and add up to 1, so the
				// summed gray value stays within a byte.
				double[] array = new double[]
				{
					0.11,
					0.59,
					0.30
				};
				this.colorTable = new byte[3, 256];
				for (int i = 0; i < 3; i++)
				{
					for (int j = 0; j < 256; j++)
					{
						this.colorTable[i, j] = (byte)Math.Round(array[i] * (double)j);
					}
				}
			}
			// Width times 4 bits, rounded up to whole bytes; a width of 5 gives 3 bytes.
			int rowLength = this.GetRowLength(bitmapData.Width);
			fixed (byte* ptr = this.rowBuffer)
			{
				byte* ptr2 = (byte*)bitmapData.Scan0.ToPointer();
				for (int k = 0; k < bitmapData.Height; k++)
				{
					byte* ptr3 = ptr;
					byte* ptr4 = ptr2;
					for (int l = 0; l < bitmapData.Width; l++)
					{
						byte b = 0;
						for (int m = 0; m < bitmapData.PixelModel.ChannelCount; m++)
						{
							b += this.colorTable[m, (int)bitmapData.PixelModel.Unpack(ptr4, m)];
						}
						// An even pixel sets the high nibble and clears the low one. The next odd
						// pixel ORs its own high nibble into the low half and moves on. For
						// example, grays 0xAB and 0x37 give 0xA3. With an odd width, the last byte
						// keeps a zero low nibble.
						if (l % 2 == 0)
						{
							*ptr3 = (byte)(b & 240);
						}
						else
						{
							*(ptr3++) |= (byte)(b >> 4);
						}
						ptr4 += bitmapData.PixelModel.BytesPerPixel;
					}
					stream.Write(this.rowBuffer, 0, rowLength);
					ptr2 += bitmapData.Stride;
				}
			}
		}

		public unsafe override void Decode(IBitmapData bitmapData, Stream stream)
		{
			Extensions.AssertArgumentNonNull<IBitmapData>(bitmapData);
			Extensions.AssertArgumentNonNull<Stream>(stream);
			// Width is bounded by MaxWidth because rowBuffer was sized for it; a larger row would
			// overrun the buffer.
			if (bitmapData.Width < 0 || bitmapData.Width > base.MaxWidth)
			{
				throw new IOException();
			}
			int rowLength = this.GetRowLength(bitmapData.Width);
			byte* ptr = (byte*)bitmapData.Scan0.ToPointer();
			fixed (byte* ptr3 = this.rowBuffer)
			{
				for (int i = 0; i < bitmapData.Height; i++)
				{
					stream.ReadFully(this.rowBuffer, 0, rowLength);
					byte* ptr4 = ptr3;
					byte* ptr5 = ptr;
					for (int j = 0; j < bitmapData.Width; j++)
					{
						byte value = 0;
						if (j % 2 == 0)
						{
							// Repeats the high nibble in both halves, so 0xA3 gives 0xAA; the
							// levels 0 and 15 map to 0 and 255.
							value = (byte)(((int)(*ptr4) & 240) | ((int)(*ptr4) >> 4));
						}
						else
						{
							// Shifts the low nibble up and repeats it, and the byte cast drops the
							// old high bits: 0xA3 gives 0x33. Only this branch advances to the
							// next packed byte.
							value = (byte)(((int)(*ptr4) << 4) | ((int)(*(ptr4++)) & 15));
						}
						for (int k = 0; k < bitmapData.PixelModel.ChannelCount; k++)
						{
							bitmapData.PixelModel.Pack(ptr5, k, value);
						}
						ptr5 += bitmapData.PixelModel.BytesPerPixel;
					}
					ptr += bitmapData.Stride;
				}
			}
		}
	}
}
