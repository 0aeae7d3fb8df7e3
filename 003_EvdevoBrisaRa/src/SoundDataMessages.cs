/*
 * Declares two sound messages: a stream info message carrying a connection GUID and marked with
 * CaptureStreamStateBoundaryMessage, and a data message carrying a segment position, frame count
 * and frame bytes.
 */
using System;
namespace Evdevo.BrisaRa {
    [CaptureStreamStateBoundaryMessage]
    [Message((byte)'j')]
    public class SoundStreamInfoMessage : SoundMessage {
        public Guid ServerPopulatedConnectionID { get; set; }
    }
    [Message((byte)'k')]
    public class SoundDataMessage : SoundMessage {
        public SegmentPosition SegmentPosition { get; set; }
        public int FrameCount { get; set; }
        /// <summary>
        /// FrameData is an ArraySegment view; ToString shows only SegmentPosition and FrameCount,
        /// never the bytes.
        /// </summary>
        public ArraySegment<byte> FrameData { get; set; }

        public override string ToString()
        {
            return "Sound: " + this.SegmentPosition + ", " + this.FrameCount;
        }
    }
}
