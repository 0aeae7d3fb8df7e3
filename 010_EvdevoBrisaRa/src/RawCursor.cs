/*
 * Pairs a non-null cursor bitmap with its hot spot; both are fixed after construction.
 */
namespace Evdevo.BrisaRa
{
  public class RawCursor
  {
    public RawCursor(RawBitmap bitmap, CorePoint hotSpot)
    {
      Bitmap = bitmap.AssertArgumentNonNull();
      HotSpot = hotSpot;
    }

    public RawBitmap Bitmap { get; private set; }

    public CorePoint HotSpot { get; private set; }
  }
}
