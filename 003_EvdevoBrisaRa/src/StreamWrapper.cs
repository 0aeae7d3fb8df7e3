/*
 * Holds a stream that is checked for null on construction. The reader and writer subclasses each
 * build a BinaryReader or BinaryWriter over that same stream with the given encoding, and expose
 * it through IBinaryReadable or IBinaryWritable.
 */
using System.IO;
using System.Text;

namespace Evdevo.BrisaRa
{
  public class StreamWrapper
  {
    public StreamWrapper( Stream stream )
    {
      stream.AssertArgumentNonNull();

      Stream = stream;
    }

    public Stream Stream { get; private set; }
  }

  public sealed class StreamBinaryReader : StreamWrapper, IBinaryReadable
  {
    public StreamBinaryReader( Stream stream, Encoding encoding ) :
      base( stream )
    {
      Reader = new BinaryReader( stream, encoding );
    }

    public BinaryReader Reader { get; private set; }
  }

  public sealed class StreamBinaryWriter : StreamWrapper, IBinaryWritable
  {
    public StreamBinaryWriter( Stream stream, Encoding encoding ) :
      base( stream )
    {
      Writer = new BinaryWriter( stream, encoding );
    }

    public BinaryWriter Writer { get; private set; }
  }
}
