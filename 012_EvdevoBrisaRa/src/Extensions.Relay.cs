using System;
using System.Collections.Specialized;
using System.Net.Sockets;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Helpers of the relay: its settings and its sockets.
    /// </summary>
    public static partial class Extensions
    {
        /// <summary>
        /// The setting as a URI (its host may be a listen wildcard), or null when it is not set.
        /// </summary>
        public static UriBuilder GetUri(this NameValueCollection settings, string name)
        {
            var value = settings[name];
            return string.IsNullOrEmpty(value) ? null : value.ParsePossibleUriPrefix();
        }

        /// <summary>
        /// Sends until every byte has gone.
        /// </summary>
        public static void SendFully(this Socket socket, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var sentCount = socket.Send(buffer, offset, count, SocketFlags.None);
                offset += sentCount;
                count -= sentCount;
            }
        }

        /// <summary>
        /// Turns on TCP keep-alive, probing after the time given without traffic and then at the
        /// interval given (both in milliseconds).
        /// </summary>
        public static void SetSocketKeepAliveOptions(this Toolkit toolkit, Socket socket, int keepAliveTimeMillis, int keepAliveIntervalMillis)
        {
            var values = new byte[12];
            BitConverter.GetBytes(1).CopyTo(values, 0);
            BitConverter.GetBytes(keepAliveTimeMillis).CopyTo(values, 4);
            BitConverter.GetBytes(keepAliveIntervalMillis).CopyTo(values, 8);
            socket.IOControl(IOControlCode.KeepAliveValues, values, null);
        }
    }
}
