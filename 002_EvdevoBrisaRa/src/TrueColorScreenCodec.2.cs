using System.IO;
namespace Evdevo.BrisaRa
{
	/// <summary>
	/// Each row is written as one filter code byte (the row padding) followed by three filtered
	/// bytes per pixel, one per channel. The encoder tries every filter on the row and keeps the
	/// one whose output has the smallest sum of absolute byte values, which deflates best.
	/// rowBuffer holds four rows: the previous raw row, the current raw row, the best filtered
	/// row and the filtered row being tried.
	/// </summary>
	public partial class TrueColorScreenCodec
	{
		private TrueColorScreenCodec.FilterInfo[] filterInfos;

		private static int Filter(int filterCode, byte x, byte a, byte b, byte c)
		{
			switch (filterCode)
			{
			case LeftFilterCode:
				return x - a;
			case UpFilterCode:
				return x - b;
			case AverageFilterCode:
				return x - ((int)a + (int)b) / 2;
			case PaethFilterCode:
				return x - TrueColorScreenCodec.PredictPeath(a, b, c);
			default:
				return x;
			}
		}

		private static byte Unfilter(int filterCode, byte value, byte a, byte b, byte c)
		{
			switch (filterCode)
			{
			case RawFilterCode:
				return value;
			case LeftFilterCode:
				return (byte)(value + a);
			case UpFilterCode:
				return (byte)(value + b);
			case AverageFilterCode:
				return (byte)(value + ((int)a + (int)b) / 2);
			case PaethFilterCode:
				return (byte)(value + TrueColorScreenCodec.PredictPeath(a, b, c));
			default:
				throw new IOException();
			}
		}

		public unsafe override void Encode(IBitmapData bitmapData, Stream stream)
		{
			Extensions.AssertArgumentNonNull<IBitmapData>(bitmapData);
			Extensions.AssertArgumentNonNull<Stream>(stream);
			if (bitmapData.Width < 0 || bitmapData.Width > base.MaxWidth)
			{
				throw new IOException();
			}
			if (this.filterInfos == null)
			{
				this.filterInfos = new TrueColorScreenCodec.FilterInfo[FilterCount];
				for (int i = 0; i < FilterCount; i++)
				{
					this.filterInfos[i].FilterCode = (byte)i;
				}
			}
			int rowLength = this.GetRowLength(bitmapData.Width);
			int maxRowLength = base.MaxRowLength;
			int channelCount = bitmapData.PixelModel.ChannelCount;
			fixed (byte* buffer = this.rowBuffer)
			fixed (TrueColorScreenCodec.FilterInfo* filterInfo = this.filterInfos)
			{
				byte* previousRow = buffer;
				byte* currentRow = buffer + maxRowLength;
				// The row before the first is all zeros.
				for (int i = 0; i < rowLength; i++)
				{
					previousRow[i] = 0;
				}
				byte* src = (byte*)bitmapData.Scan0.ToPointer();
				for (int y = 0; y < bitmapData.Height; y++)
				{
					byte* srcPixel = src;
					byte* dstChannel = currentRow + 1;
					for (int x = 0; x < bitmapData.Width; x++)
					{
						for (int c = 0; c < channelCount; c++)
						{
							*(dstChannel++) = bitmapData.PixelModel.Unpack(srcPixel, c);
						}
						srcPixel += bitmapData.PixelModel.BytesPerPixel;
					}
					int bestIndex = -1;
					int bestRowBufferIndex = 2;
					for (int f = 0; f < FilterCount; f++)
					{
						TrueColorScreenCodec.FilterInfo* info = filterInfo + f;
						// The row being tried goes to whichever of buffers 2 and 3 does not hold the
						// best row so far.
						info->RowBufferIndex = bestIndex == -1 ? 2 : 5 - bestRowBufferIndex;
						info->Delta = 0;
						byte* dstCursor = buffer + info->RowBufferIndex * maxRowLength;
						*(dstCursor++) = (byte)f;
						for (int i = 1; i < rowLength; i++)
						{
							byte a = i > channelCount ? currentRow[i - channelCount] : (byte)0;
							byte c2 = i > channelCount ? previousRow[i - channelCount] : (byte)0;
							// The filtered byte counts by its distance from zero as a signed byte.
							TrueColorScreenCodec.ProcessByte(info, dstCursor++, (sbyte)(byte)TrueColorScreenCodec.Filter(f, currentRow[i], a, previousRow[i], c2));
						}
						if (bestIndex == -1 || info->Delta < filterInfo[bestIndex].Delta)
						{
							bestIndex = f;
							bestRowBufferIndex = info->RowBufferIndex;
						}
					}
					filterInfo[bestIndex].SelectedCount++;
					stream.Write(this.rowBuffer, bestRowBufferIndex * maxRowLength, rowLength);
					byte* swap = previousRow;
					previousRow = currentRow;
					currentRow = swap;
					src += bitmapData.Stride;
				}
			}
		}

		public unsafe override void Decode(IBitmapData bitmapData, Stream stream)
		{
			Extensions.AssertArgumentNonNull<IBitmapData>(bitmapData);
			Extensions.AssertArgumentNonNull<Stream>(stream);
			if (bitmapData.Width < 0 || bitmapData.Width > base.MaxWidth)
			{
				throw new IOException();
			}
			int rowLength = this.GetRowLength(bitmapData.Width);
			int maxRowLength = base.MaxRowLength;
			int channelCount = bitmapData.PixelModel.ChannelCount;
			fixed (byte* buffer = this.rowBuffer)
			{
				byte* previousRow = buffer;
				byte* currentRow = buffer + maxRowLength;
				byte* readRow = buffer + 2 * maxRowLength;
				for (int i = 0; i < rowLength; i++)
				{
					previousRow[i] = 0;
				}
				byte* dst = (byte*)bitmapData.Scan0.ToPointer();
				for (int y = 0; y < bitmapData.Height; y++)
				{
					stream.ReadFully(this.rowBuffer, 2 * maxRowLength, rowLength);
					int filterCode = readRow[0];
					for (int i = 1; i < rowLength; i++)
					{
						byte a = i > channelCount ? currentRow[i - channelCount] : (byte)0;
						byte c = i > channelCount ? previousRow[i - channelCount] : (byte)0;
						currentRow[i] = TrueColorScreenCodec.Unfilter(filterCode, readRow[i], a, previousRow[i], c);
					}
					byte* srcChannel = currentRow + 1;
					byte* dstPixel = dst;
					for (int x = 0; x < bitmapData.Width; x++)
					{
						for (int k = 0; k < channelCount; k++)
						{
							bitmapData.PixelModel.Pack(dstPixel, k, *(srcChannel++));
						}
						dstPixel += bitmapData.PixelModel.BytesPerPixel;
					}
					byte* swap = previousRow;
					previousRow = currentRow;
					currentRow = swap;
					dst += bitmapData.Stride;
				}
			}
		}
	}
}
