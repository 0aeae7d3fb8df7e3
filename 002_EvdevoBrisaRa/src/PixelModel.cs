/*
 * Base for pixel formats whose subclasses define how one channel value is packed into or read from
 * raw pixel memory, while clearing zeroes BytesPerPixel bytes.
 */
namespace Evdevo.BrisaRa
{
    public abstract class PixelModel: PixelInfo
    {
        public abstract unsafe void Pack(void* ptr, int channelIndex, byte value);
        public abstract unsafe byte Unpack(void* ptr, int channelIndex);

        public unsafe void ClearPixel(void* ptr)
        {
            for (int c = 0; c < BytesPerPixel; c++)
            {
                ((byte*)ptr)[c] = 0;
            }
        }

        protected PixelModel(int bitsPerPixel, int bitsPerChannel)
            : base(bitsPerPixel, bitsPerChannel)
        { }

        public abstract bool IsBgr24 { get; }

    }
}
