/*
 * Holds the bit sizes of a pixel format with exactly three channels. Equality and hashing use only
 * BitsPerPixel and BitsPerChannel, so two different subclasses with equal sizes compare equal.
 */
namespace Evdevo.BrisaRa
{
	public class PixelInfo
	{
		public int BitsPerPixel { get; private set; }

		public int BytesPerPixel { get; private set; }

		public int BitsPerChannel { get; private set; }

		public int ChannelCount
		{
			get
			{
				return 3;
			}
		}

		protected PixelInfo(int bitsPerPixel, int bitsPerChannel)
		{
			this.BitsPerPixel = bitsPerPixel;
			// Integer division: 24 bits gives 3 bytes, but 4 bits gives 0.
			this.BytesPerPixel = bitsPerPixel / 8;
			this.BitsPerChannel = bitsPerChannel;
		}

		public override bool Equals(object obj)
		{
			PixelInfo pixelInfo = obj as PixelInfo;
			return pixelInfo != null && pixelInfo.BitsPerPixel == this.BitsPerPixel && pixelInfo.BitsPerChannel == this.BitsPerChannel;
		}

		public override int GetHashCode()
		{
			object[] objects = new object[]
			{
				this.BitsPerPixel,
				this.BitsPerChannel
			};
			return objects.GetCombinedHashCode();
		}
	}
}
