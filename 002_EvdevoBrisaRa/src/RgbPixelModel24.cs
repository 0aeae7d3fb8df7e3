/*
 * Reverses the byte order of the channels: channel 0 is the third byte and channel 2 the first; 8
 * bits per channel.
 */
namespace Evdevo.BrisaRa
{
	public class RgbPixelModel24 : PixelModel
	{
		public override bool IsBgr24
		{
			get
			{
				return false;
			}
		}

		public RgbPixelModel24(int bitsPerPixel) : base(bitsPerPixel, 8)
		{
		}

		public unsafe override void Pack(void* ptr, int channelIndex, byte value)
		{
			*((byte*)ptr + (2 - channelIndex)) = value;
		}

		public unsafe override byte Unpack(void* ptr, int channelIndex)
		{
			return *((byte*)ptr + (2 - channelIndex));
		}
	}
}
