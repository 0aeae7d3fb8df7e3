using System.Collections.Generic;
using System.IO;

namespace Evdevo.BrisaRa
{
  /// <summary>
  /// Writes an icon file (.ico) whose images are stored as PNG, one per size.
  /// </summary>
  public class IcoFile
  {
    readonly List<KeyValuePair<int, byte[]>> pngIcons = new List<KeyValuePair<int, byte[]>>();

    /// <summary>
    /// Adds a square PNG image of the given size in pixels (1 to 256).
    /// </summary>
    public void AddPngIcon(int size, byte[] pngBytes)
    {
      pngIcons.Add(new KeyValuePair<int, byte[]>(size, pngBytes.AssertArgumentNonNull()));
    }

    public void Save(Stream stream)
    {
      var writer = new BinaryWriter(stream);
      // ICONDIR: reserved, type 1 (icon), image count.
      writer.Write((short) 0);
      writer.Write((short) 1);
      writer.Write((short) pngIcons.Count);
      // ICONDIRENTRY per image; the images follow the directory in the same order. A size of 256
      // is written as 0.
      var offset = 6 + 16 * pngIcons.Count;
      foreach (var pngIcon in pngIcons)
      {
        writer.Write((byte) (pngIcon.Key >= 256 ? 0 : pngIcon.Key));
        writer.Write((byte) (pngIcon.Key >= 256 ? 0 : pngIcon.Key));
        writer.Write((byte) 0);
        writer.Write((byte) 0);
        writer.Write((short) 1);
        writer.Write((short) 32);
        writer.Write(pngIcon.Value.Length);
        writer.Write(offset);
        offset += pngIcon.Value.Length;
      }
      foreach (var pngIcon in pngIcons)
        writer.Write(pngIcon.Value);
      writer.Flush();
    }
  }
}
