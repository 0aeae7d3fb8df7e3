/*
 * Serializable result of a firewall check: whether the firewall is on and whether the web server
 * port and the relay port are allowed.
 */
using System;

namespace Evdevo.BrisaRa
{
    [Serializable]
    public class WindowsFirewallTestResult
    {
        public bool IsFirewallEnabled { get; set; }
        public bool IsWebServerPortAllowed { get; set; }
        public bool IsRelayPortAllowed { get; set; }
    }
}
