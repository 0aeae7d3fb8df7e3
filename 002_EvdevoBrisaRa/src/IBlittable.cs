/*
 * Lends pixels for a rectangle; callers return them through ReleaseBits.
 */
namespace Evdevo.BrisaRa
{
	public interface IBlittable
	{
		IBitmapData AcquireBits(CoreRect bounds);

		void ReleaseBits(IBitmapData bitmapData);
	}
}
