/*
 * Defines a 24-bit codec with 8 bits per channel. Each row carries one extra byte, and five filter
 * codes are declared: raw, left, up, average and Paeth. Helpers here write one residual byte while
 * adding its size to a filter's running Delta, and compute the Paeth prediction.
 */
namespace Evdevo.BrisaRa
{
	public partial class TrueColorScreenCodec : ScreenCodec
	{
		private const int FilterCount = 5;
		private const int RawFilterCode = 0;
		private const int LeftFilterCode = 1;
		private const int UpFilterCode = 2;
		private const int AverageFilterCode = 3;
		private const int PaethFilterCode = 4;
		private byte[] rowBuffer;

		protected override int RowPadding
		{
			get
			{
				return 1;
			}
		}

		public TrueColorScreenCodec(int maxWidth) : base(24, 8, maxWidth)
		{
			// Four times the maximum row length, and that length already includes the padding
			// byte.
			this.rowBuffer = new byte[base.MaxRowLength * 4];
		}

		/// <summary>
		/// Stores the low byte of value but adds its unwrapped magnitude to Delta; for example -3
		/// is stored as 253 and adds 3. Other fields stay unchanged.
		/// </summary>
		private unsafe static void ProcessByte(TrueColorScreenCodec.FilterInfo* filterInfo, byte* dstCursor, int value)
		{
			*dstCursor = (byte)value;
			*filterInfo = new TrueColorScreenCodec.FilterInfo
			{
				FilterCode = (*filterInfo).FilterCode,
				SelectedCount = (*filterInfo).SelectedCount,
				Delta = (*filterInfo).Delta + TrueColorScreenCodec.Abs(value),
				RowBufferIndex = (*filterInfo).RowBufferIndex
			};
		}

		private static byte PredictPeath(byte a, byte b, byte c)
		{
			int num = (int)a + (int)b - (int)c;
			int num2 = TrueColorScreenCodec.Abs(num - (int)a);
			int num3 = TrueColorScreenCodec.Abs(num - (int)b);
			int num4 = TrueColorScreenCodec.Abs(num - (int)c);
			// Picks whichever of a, b or c is nearest to a + b - c, with ties going to a, then b.
			// For a=10, b=20, c=12, p is 18 and b wins.
			if (num2 <= num3 && num2 <= num4)
			{
				return a;
			}
			if (num3 <= num4)
			{
				return b;
			}
			return c;
		}

		private static int Abs(int number)
		{
			if (number < 0)
			{
				return -number;
			}
			return number;
		}

		private struct FilterInfo
		{
			public byte FilterCode;
			public int SelectedCount;
			public int Delta;
			public int RowBufferIndex;
		}
	}
}
