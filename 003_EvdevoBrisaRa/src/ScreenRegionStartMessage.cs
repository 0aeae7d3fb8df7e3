/*
 * Screen message announcing a region's bounds and codec ID, printed with the inherited StreamID as
 * ScreenRegionStart[id]: bounds (codec).
 */
namespace Evdevo.BrisaRa {
    [Message((byte)'m')]
    public class ScreenRegionStartMessage : ScreenMessage {
        public CoreRect Bounds { get; set; }
        public ScreenCodecID CodecID { get; set; }

        public override string ToString()
        {
            return "ScreenRegionStart[" + this.StreamID + "]: " + this.Bounds + " (" + this.CodecID + ")";
        }
    }
}
