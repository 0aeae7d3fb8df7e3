/*
 * Serializable result of a browser URL check: whether the host resolves, and a list of alternate
 * host names.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Evdevo.BrisaRa
{
    [Serializable]
    public class BrowserUrlTestResult
    {
        public bool IsHostResolvable { get; set; }
        public List<string> AlternateHosts { get; set; }
    }
}
