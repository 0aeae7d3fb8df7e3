/*
 * Gives control panels what they need from their host, mostly keyed by connection Guid or integer
 * panel ID; GetControlPanelControl may create the panel's control when its flag is true.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  public interface IControlPanelHost
  {
    LogonSessionInfo[] GetSelectableLogonSessions();
    Rectangle[] GetLocalMonitorVirtualBounds();
    Rectangle[] GetRemoteMonitorVirtualBounds();
    bool IsConnectionSendingSound(Guid connectionID);
    float GetZoomScale();
    Tuple<Image, string> GetControlPanelIconTitle(int controlPanelID);
    Control GetControlPanelControl(int controlPanelID, bool createIfNotCreated);
  }
}
