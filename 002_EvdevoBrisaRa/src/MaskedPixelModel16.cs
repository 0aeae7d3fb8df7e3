/*
 * Packs and unpacks 8-bit channel values inside a 16-bit pixel, using one bit mask per channel.
 * The constructor derives shift amounts from each mask. With these, Unpack scales a narrow field
 * up to 8 bits by repeating its top bits, and Pack keeps only the value's top bits.
 */
namespace Evdevo.BrisaRa
{
	public class MaskedPixelModel16 : PixelModel
	{
		private ushort[] masks;
		private int[] unpackRightShifts;
		private int[] unpackLeftShifts;
		private int[] extraUnpackRightShifts;

		public override bool IsBgr24
		{
			get
			{
				return false;
			}
		}

		public MaskedPixelModel16(ushort[] masks) : base(16, 5)
		{
			this.masks = Extensions.AssertArgumentNonNull<ushort[]>(masks);
			this.unpackRightShifts = new int[this.masks.Length];
			this.unpackLeftShifts = new int[this.masks.Length];
			this.extraUnpackRightShifts = new int[this.masks.Length];
			int[] array = new int[this.masks.Length];
			int[] array2 = new int[this.masks.Length];
			for (int i = 0; i < this.masks.Length; i++)
			{
				ushort num = this.masks[i];
				// The first loop counts the trailing zero bits below the mask; the second loop
				// counts the width of the run of ones above them.
				for (; num % 2 == 0; num >>= 1)
				{
					array2[i]++;
				}
				for (; num % 2 == 1; num >>= 1)
				{
					array[i]++;
				}
				// For mask 0xF800 this gives 11 zeros and a width of 5, so the right shift is 8,
				// the left shift 0 and the extra shift 13. For mask 0x001F the right shift comes
				// out at -3 and becomes a left shift of 3, with an extra shift of 2.
				this.unpackRightShifts[i] = array[i] - 8 + array2[i];
				if (this.unpackRightShifts[i] < 0)
				{
					this.unpackLeftShifts[i] = -this.unpackRightShifts[i];
					this.unpackRightShifts[i] = 0;
				}
				this.extraUnpackRightShifts[i] = this.unpackRightShifts[i] - this.unpackLeftShifts[i] + array[i];
			}
		}

		/// <summary>
		/// Only ORs bits in, so the target ushort must start cleared for the channel's bits to come
		/// out right.
		/// </summary>
		public unsafe override void Pack(void* ptr, int channelIndex, byte value)
		{
			*(ushort*)ptr = (ushort)((int)(*(ushort*)ptr) | (((int)value << this.unpackRightShifts[channelIndex] >> this.unpackLeftShifts[channelIndex]) & (int)this.masks[channelIndex]));
		}

		public unsafe override byte Unpack(void* ptr, int channelIndex)
		{
			int num = (int)(*(ushort*)ptr) & (int)this.masks[channelIndex];
			// For mask 0x001F with all ones, this gives 0x1F shifted left 3, ORed with 0x1F
			// shifted right 2, which is 0xF8 | 0x07 = 0xFF.
			return (byte)(num >> this.unpackRightShifts[channelIndex] << this.unpackLeftShifts[channelIndex] | num >> this.extraUnpackRightShifts[channelIndex]);
		}
	}
}
