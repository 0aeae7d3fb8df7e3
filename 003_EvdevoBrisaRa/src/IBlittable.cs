/*
 * Pixel access by region: AcquireBits returns bitmap data for the bounds, and ReleaseBits hands it
 * back.
 */
namespace Evdevo.BrisaRa
{
    public interface IBlittable
    {
        IBitmapData AcquireBits(CoreRect bounds);
        void ReleaseBits(IBitmapData bitmapData);
    }
}
