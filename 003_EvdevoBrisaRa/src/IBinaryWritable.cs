/*
 * Exposes a stream together with a BinaryWriter for writing binary data.
 */
using System.IO;

namespace Evdevo.BrisaRa
{
  public interface IBinaryWritable
  {
    Stream Stream { get; }
    BinaryWriter Writer { get; }
  }
}
