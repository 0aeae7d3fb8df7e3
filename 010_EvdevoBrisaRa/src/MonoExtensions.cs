/*
 * Compares count bytes and returns false at the first mismatch; a count of zero returns true.
 */
namespace Evdevo.BrisaRa
{
  public static unsafe class MonoExtensions
  {
    public static bool CompareMemory(byte* p1, byte* p2, int count)
    {
      for (var i = 0; i < count; i++)
      {
        if (*p1++ != *p2++)
          return false;
      }

      return true;
    }
  }
}
