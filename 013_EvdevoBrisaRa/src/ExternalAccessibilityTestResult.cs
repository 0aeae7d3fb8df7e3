/*
 * Serializable result of an external accessibility check, holding a URI and an error message for
 * the web server and the same pair for the relay.
 */
using System;

namespace Evdevo.BrisaRa
{
    [Serializable]
    public class ExternalAccessibilityTestResult
    {
        public string WebServerUri { get; set; }
        public string WebServerErrorMessage { get; set; }
        public string RelayUri { get; set; }
        public string RelayErrorMessage { get; set; }
    }
}
