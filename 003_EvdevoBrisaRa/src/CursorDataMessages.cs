/*
 * Declares a cursor position message and two subclasses, one adding a standard cursor value and
 * one adding color and mask images with a hot spot, each with its own Message byte.
 */
using System;
namespace Evdevo.BrisaRa {
    [Message((byte)'p')]
    public class CursorPositionMessage : CursorMessage {

        /// <summary>
        /// Position and CursorID come from CursorMessage, so the text reads as Cursor: position
        /// (id).
        /// </summary>
        public override string ToString()
        {
            return "Cursor: " + this.Position + " (" + this.CursorID + ")";
        }
    }
    [Message((byte)'q')]
    public class StandardCursorPositionMessage : CursorPositionMessage {
        public StandardCursor StandardCursor { get; set; }
    }
    [Message((byte)'r')]
    public class CustomCursorPositionMessage : CursorPositionMessage {
        /// <summary>
        /// ArraySegment refers to a range inside a larger byte array, so readers must honor its
        /// Offset and Count rather than using the whole Array.
        /// </summary>
        public ArraySegment<byte> ColorImage { get; set; }
        public ArraySegment<byte> MaskImage { get; set; }
        public CorePoint HotSpot { get; set; }
    }
}
