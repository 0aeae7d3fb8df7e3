using System;
using System.Net;
using System.Net.Sockets;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// A connected socket that messages and relayed bytes travel on; disposing it shuts the socket.
    /// </summary>
    public abstract class NetworkConnection : IDisposable
    {
        protected NetworkConnection(Socket socket)
        {
            this.Socket = socket.AssertArgumentNonNull();

            IPEndPoint remoteEndPoint = socket.RemoteEndPoint as IPEndPoint;
            this.RemoteEndPointAddressString = remoteEndPoint == null ? null : remoteEndPoint.Address.ToString();
        }

        public Socket Socket { get; private set; }
        public string RemoteEndPointAddressString { get; private set; }
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            if (this.IsDisposed)
                return;

            this.IsDisposed = true;

            try { this.Socket.Shutdown(SocketShutdown.Both); }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }

            this.Socket.Close();
        }
    }
}
