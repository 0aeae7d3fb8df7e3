/*
 * Runs DNS lookups for TXT, PTR and MX records through the shared PerformDnsQuery helper. Each
 * wrapper passes the record type and a callback that reads a native record pointer into its
 * managed struct. The callback returns a tuple that pairs the timeTaken value with the record's
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Evdevo.BrisaRa
{
    public partial class WindowsServerExtensions
    {
        public static IList<Tuple<TimeSpan, string[]>> PerformDnsTxtQuery(string name)
        {
            // The callback ignores its first argument and reads the pointer as a DNS_TXT_DATA,
            // yielding its pStringArray.
            return PerformDnsQuery(name, WindowsServerNative.DNS_TYPE.DNS_TYPE_TEXT, (_, timeTaken, pRecord) => new Tuple<TimeSpan, string[]>(timeTaken, ((WindowsServerNative.DNS_TXT_DATA)Marshal.PtrToStructure(pRecord, typeof(WindowsServerNative.DNS_TXT_DATA))).pStringArray));
        }

        public static IList<Tuple<TimeSpan, string>> PerformDnsPtrQuery(string name)
        {
            // The pointer is read as a DNS_PTR_DATA, and only its pNameHost string is kept.
            return PerformDnsQuery(name, WindowsServerNative.DNS_TYPE.DNS_TYPE_PTR, (_, timeTaken, pRecord) => new Tuple<TimeSpan, string>(timeTaken, ((WindowsServerNative.DNS_PTR_DATA)Marshal.PtrToStructure(pRecord, typeof(WindowsServerNative.DNS_PTR_DATA))).pNameHost));
        }

        public static IList<Tuple<TimeSpan, short, string>> PerformDnsMxQuery(string name)
        {
            return PerformDnsQuery(name, WindowsServerNative.DNS_TYPE.DNS_TYPE_MX, (_, timeTaken, pRecord) =>
                {
                    WindowsServerNative.DNS_MX_DATA mx = (WindowsServerNative.DNS_MX_DATA)Marshal.PtrToStructure(pRecord, typeof(WindowsServerNative.DNS_MX_DATA));
                    // The tuple keeps wPreference next to the exchange name.
                    return new Tuple<TimeSpan, short, string>(timeTaken, mx.wPreference, mx.pNameExchange);
                });
        }
    }
}
