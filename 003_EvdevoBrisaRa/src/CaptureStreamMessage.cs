/*
 * Abstract base that gives every capture stream message an integer StreamID property.
 */
namespace Evdevo.BrisaRa {
    public abstract class CaptureStreamMessage {
        public int StreamID { get; set; }
    }
}
