/*
 * Exposes a stream together with a BinaryReader for reading binary data.
 */
using System.IO;

namespace Evdevo.BrisaRa
{
  public interface IBinaryReadable
  {
    Stream Stream { get; }
    BinaryReader Reader { get; }
  }
}
