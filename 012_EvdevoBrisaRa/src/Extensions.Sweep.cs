using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Web;
using System.Xml.Linq;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Helpers of the socket server's executors.
    /// </summary>
    public static partial class Extensions
    {
        /// <summary>
        /// Starts the operation on the socket; false when it finished synchronously (no Completed event).
        /// </summary>
        public static bool PerformAsyncOperation(this Socket socket, SocketAsyncOperation operation, SocketAsyncEventArgs eventArgs)
        {
            switch (operation)
            {
                case SocketAsyncOperation.Accept: return socket.AcceptAsync(eventArgs);
                case SocketAsyncOperation.Connect: return socket.ConnectAsync(eventArgs);
                case SocketAsyncOperation.Disconnect: return socket.DisconnectAsync(eventArgs);
                case SocketAsyncOperation.Receive: return socket.ReceiveAsync(eventArgs);
                case SocketAsyncOperation.ReceiveFrom: return socket.ReceiveFromAsync(eventArgs);
                case SocketAsyncOperation.Send: return socket.SendAsync(eventArgs);
                case SocketAsyncOperation.SendTo: return socket.SendToAsync(eventArgs);
                default: throw new ArgumentOutOfRangeException("operation");
            }
        }

        /// <summary>
        /// Shuts both directions down, then closes the socket, ignoring errors of either.
        /// </summary>
        public static void ShutdownAndDisposeQuietly(this Socket socket)
        {
            try { socket.Shutdown(SocketShutdown.Both); } catch (SocketException) { } catch (ObjectDisposedException) { }
            socket.DisposeQuietly();
        }

        /// <summary>
        /// Adds the challenges a browser answers on a 401: Negotiate and NTLM for a Windows logon,
        /// Basic (realm: the host) when it is allowed.
        /// </summary>
        public static void AddAuthenticationHeaders(this HttpContext context, bool allowBasic, bool allowWindows)
        {
            if (allowWindows)
            {
                context.Response.AppendHeader("WWW-Authenticate", "Negotiate");
                context.Response.AppendHeader("WWW-Authenticate", "NTLM");
            }

            if (allowBasic)
                context.Response.AppendHeader("WWW-Authenticate", string.Format("Basic realm=\"{0}\"", context.Request.Url.Host));
        }

        /// <summary>
        /// The Windows identity of the credential's user (network logon), or null when the logon
        /// fails or there is no Windows logon here.
        /// </summary>
        public static WindowsIdentity TryLogonUser(this Toolkit toolkit, NetworkCredential credential)
        {
            try
            {
                IntPtr token;
                if (!ServerNativeMethods.LogonUser(credential.UserName, credential.Domain, credential.Password, 3, 0, out token))
                    return null;

                try
                {
                    return new WindowsIdentity(token);
                }
                finally
                {
                    ServerNativeMethods.CloseHandle(token);
                }
            }
            catch (Exception ex)
            {
                TypeTrace<Toolkit>.TraceException(ex);
                return null;
            }
        }
    }

    public static partial class ServerExtensions
    {
        /// <summary>
        /// The document as a file's bytes (UTF-8).
        /// </summary>
        public static byte[] SaveXDocument(XDocument document)
        {
            using (var stream = new MemoryStream())
            {
                document.Save(stream);
                return stream.ToArray();
            }
        }
    }

    public static partial class WebExtensions
    {
        /// <summary>
        /// The Java client's attachments as JVM options, "-Dfile://0/&lt;name&gt;=&lt;base64&gt;".
        /// </summary>
        public static IEnumerable<string> GetJavaAttachmentArguments()
        {
            return ServerExtensions.GetJavaPropertyBase64AttachmentArguments(false, Int32.MaxValue, ClientType.Guest).Select(p => "-D" + p.Item1 + "=" + p.Item2);
        }
    }

    /// <summary>
    /// Win32 error helpers.
    /// </summary>
    public static partial class WindowsExtensions
    {
        /// <summary>
        /// Throws the error the last Win32 call set.
        /// </summary>
        public static void ThrowLastError()
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }
}
