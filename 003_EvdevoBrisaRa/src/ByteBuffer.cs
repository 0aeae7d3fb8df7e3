/*
 * Keeps a window of live bytes inside a fixed array, where Offset marks where the data starts and
 * Count gives its length, with free space after it. Callers append by writing at CurrentPosition
 * and calling AddToEnd, consume bytes with RemoveFromBeginning, and reclaim front space with
 * ShiftToBeginning.
 */
using System;

namespace Evdevo.BrisaRa
{
  public class ByteBuffer
  {
    public ByteBuffer( byte[] buffer )
    {
      Buffer = buffer.AssertArgumentNonNull();
      Count = buffer.Length;
    }

    public ByteBuffer( byte[] buffer, int offset, int count )
    {
      Buffer = buffer.AssertArgumentNonNull();
      Offset = offset;
      Count = count;
    }

    public ByteBuffer( int count )
    {
      // Count stays zero, so the whole array is free space.
      Buffer = new byte[ count ];
    }

    public byte[] Buffer { get; private set; }
    public int Offset { get; private set; }
    public int Count { get; private set; }

    public byte[] CopyBytes()
    {
      var copiedBuffer = new byte[ Count ];
      System.Buffer.BlockCopy( Buffer, Offset, copiedBuffer, 0, Count );
      return copiedBuffer;
    }

    public int RemainingCount
    {
      // For example, with length 10, Offset 3 and Count 4, three bytes remain after position 7.
      get { return Buffer.Length - Count - Offset; }
    }

    public int CurrentPosition
    {
      get { return Offset + Count; }
    }

    public void ShiftToBeginning()
    {
      // Refuses unless the data fits in the gap before Offset.
      if ( Count > Offset )
        throw new InvalidOperationException( "Too large to shift." );

      if ( Count != 0 )
        System.Buffer.BlockCopy( Buffer, Offset, Buffer, 0, Count );
      Offset = 0;
    }

    public void RemoveFromBeginning( int count )
    {
      if ( count > Count )
        throw new ArgumentOutOfRangeException( "count" );
      // Removing everything also resets Offset to zero through Clear.
      if ( count == Count )
      {
        Clear();
        return;
      }
      Offset += count;
      Count -= count;
    }

    public void AddToEnd( int count )
    {
      if ( count > RemainingCount )
        throw new ArgumentOutOfRangeException( "count" );
      Count += count;
    }

    public void Clear()
    {
      Offset = Count = 0;
    }
  }
}
