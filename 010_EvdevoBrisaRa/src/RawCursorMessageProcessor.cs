/*
 * Tracks the current cursor image and position from cursor messages, resolving each cursor ID to a
 * RawCursor once and caching the result. Standard cursor images are read at construction from the
 * embedded Cursors.bin resource into a map keyed by StandardCursor.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Evdevo.BrisaRa
{
  public class RawCursorMessageProcessor : ICursorMessageProcessor
  {
    private RawCursor _cursor;
    private CorePoint _position;

    private Dictionary<StandardCursor, RawCursor> _standardCursorMap;
    private Dictionary<int, RawCursor> _cursorMap;

    public RawCursorMessageProcessor()
    {
      _cursorMap = new Dictionary<int, RawCursor>();

      // The layout is an Int32 count, then for each cursor Int32 values for its kind, width,
      // height and hot-spot x and y, followed by Height*Stride pixel bytes; a null extraction
      // result leaves an empty map.
      _standardCursorMap = GetType().ExtractEmbeddedResource("Cursors.bin", (Stream stream) =>
      {
        var map = new Dictionary<StandardCursor, RawCursor>();
        var binaryReader = new BinaryReader(stream);
        var count = binaryReader.ReadInt32();
        var pixelModel = new BgrPixelModel24(32);
        for (var i = 0; i < count; i++)
        {
          var standardCursor = (StandardCursor)binaryReader.ReadInt32();
          var size = new CoreSize(binaryReader.ReadInt32(), binaryReader.ReadInt32());
          var hotSpot = new CorePoint(binaryReader.ReadInt32(), binaryReader.ReadInt32());
          var bitmap = new RawBitmap(pixelModel, size.Width, size.Height);
          var buffer = binaryReader.ReadBytes(bitmap.Height * bitmap.Stride);
          Marshal.Copy(buffer, 0, bitmap.Scan0, buffer.Length);
          map[standardCursor] = new RawCursor(bitmap, hotSpot);
        }

        return map;
      }) ?? new Dictionary<StandardCursor, RawCursor>();
    }

    public object Cursor
    {
      get { return _cursor; }
    }

    public CorePoint Position
    {
      get { return _position; }
    }

    public bool ProcessMessage(CursorMessage cursorMessage)
    {
      _position = cursorMessage.AssertArgumentNonNull().Position;

      // An unseen ID falls back to the message's standard cursor, then to Arrow, and the result is
      // cached even when it is null, so later messages with that ID reuse it without a new lookup.
      if (!_cursorMap.TryGetValue(cursorMessage.CursorID, out _cursor))
      {
        var standardCursorMessage = cursorMessage as StandardCursorPositionMessage;
        if (standardCursorMessage != null)
          _standardCursorMap.TryGetValue(standardCursorMessage.StandardCursor, out _cursor);

        if (_cursor == null)
          _standardCursorMap.TryGetValue(StandardCursor.Arrow, out _cursor);

        _cursorMap[cursorMessage.CursorID] = _cursor;
      }

      return true;
    }
  }
}
