/*
 * Actions on a control connection: force a disconnect, stop capture or request capture.
 */
namespace Evdevo.BrisaRa
{
    public enum ControlConnectionAction
    {
        ForceDisconnect,
        StopCapture,
        RequestCapture
    }
}
