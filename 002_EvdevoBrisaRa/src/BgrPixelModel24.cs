/*
 * Maps each channel index straight to that byte offset within the pixel, so channel 0 is the first
 * byte; 8 bits per channel.
 */
namespace Evdevo.BrisaRa
{
	public class BgrPixelModel24 : PixelModel
	{
		public override bool IsBgr24
		{
			get
			{
				return true;
			}
		}

		public BgrPixelModel24(int bitsPerPixel) : base(bitsPerPixel, 8)
		{
		}

		public unsafe override void Pack(void* ptr, int channelIndex, byte value)
		{
			*((byte*)ptr + channelIndex) = value;
		}

		public unsafe override byte Unpack(void* ptr, int channelIndex)
		{
			return *((byte*)ptr + channelIndex);
		}
	}
}
