/*
 * Copies a pixel region between two bitmap sections one row at a time. When the pixel models
 * compare equal, each row is copied as raw bytes. Otherwise each pixel is converted channel by
 * channel through Unpack and Pack. CopyMemory moves 8-byte or 4-byte words, chosen by
 * Constants.WordSizeBytes, and then copies the leftover bytes singly.
 */
using System;
namespace Evdevo.BrisaRa
{
	public static class ClientUnsafeExtensions
	{
		public unsafe static void CopyBits(IBitmapData from, IBitmapData to)
		{
			Extensions.AssertArgumentNonNull<IBitmapData>(from);
			Extensions.AssertArgumentNonNull<IBitmapData>(to);
			if (from.PixelModel.ChannelCount != to.PixelModel.ChannelCount || from.Width != to.Width || from.Height != to.Height)
			{
				throw new InvalidOperationException("Bitmap sections must match.");
			}
			byte* ptr = (byte*)from.Scan0.ToPointer();
			byte* ptr2 = (byte*)to.Scan0.ToPointer();
			// Byte length of one row's pixels, from width times bits per pixel passed through
			// DivUp with 8; for example 10 pixels at 24 bits gives 30.
			int count = (from.Width * from.PixelModel.BitsPerPixel).DivUp(8);
			int num = 0;
			while (num < from.Height)
			{
				if (object.Equals(from.PixelModel, to.PixelModel))
				{
					ClientUnsafeExtensions.CopyMemory(ptr, ptr2, count);
				}
				else
				{
					byte* ptr3 = ptr;
					byte* ptr4 = ptr2;
					for (int i = 0; i < from.Width; i++)
					{
						for (int j = 0; j < from.PixelModel.ChannelCount; j++)
						{
							byte value = from.PixelModel.Unpack(ptr3, j);
							to.PixelModel.Pack(ptr4, j, value);
						}
						ptr3 += from.PixelModel.BytesPerPixel;
						ptr4 += to.PixelModel.BytesPerPixel;
					}
				}
				num++;
				// Rows advance by each side's own Stride, so any padding at the end of a row is
				// skipped rather than copied.
				ptr += from.Stride;
				ptr2 += to.Stride;
			}
		}

		public unsafe static void CopyMemory(byte* src, byte* dst, int count)
		{
			if (Constants.WordSizeBytes == 8)
			{
				for (int i = 0; i < count / 8; i++)
				{
					*(long*)dst = *(long*)src;
					src += 8;
					dst += 8;
				}
				// Copies the tail that is smaller than a word; count 21 gives two 8-byte moves,
				// then 5 single bytes.
				for (int j = 0; j < count % 8; j++)
				{
					*(dst++) = *(src++);
				}
			}
			else
			{
				for (int k = 0; k < count / 4; k++)
				{
					*(int*)dst = *(int*)src;
					src += 4;
					dst += 4;
				}
				for (int l = 0; l < count % 4; l++)
				{
					*(dst++) = *(src++);
				}
			}
		}
	}
}
