using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Opens the way in from outside: a TCP port forward on the router (UPnP Internet Gateway
    /// Device, asked through its WAN connection service by SOAP) and a Windows firewall port. The
    /// router is the one whose device description the RouterDescriptionUri setting names; there is
    /// no discovery. Every Try method traces its failure to TypeTrace&lt;NetworkAccess&gt; and
    /// returns null.
    /// </summary>
    public static class NetworkConfiguration
    {
        static readonly string[] wanConnectionServiceTypes = { "urn:schemas-upnp-org:service:WANIPConnection:1", "urn:schemas-upnp-org:service:WANPPPConnection:1" };
        static readonly TimeSpan monitorInterval = TimeSpan.FromMinutes(5);
        const int requestTimeoutMilliseconds = 10000;

        /// <summary>
        /// Forwards the router's external port to this machine's internal port, until disposed.
        /// internalAddress null means the address this machine reaches the router from.
        /// </summary>
        public static IDisposable TryStartForwardingRouterTcpPort(int externalPort, int internalPort, IPAddress internalAddress, string description)
        {
            try
            {
                var service = GetWanConnectionService();
                var internalClient = internalAddress ?? GetLocalAddressTowards(service.ControlUri.Host);

                InvokeAction(service, "AddPortMapping",
                    "NewRemoteHost", "",
                    "NewExternalPort", externalPort,
                    "NewProtocol", "TCP",
                    "NewInternalPort", internalPort,
                    "NewInternalClient", internalClient,
                    "NewEnabled", 1,
                    "NewPortMappingDescription", description,
                    "NewLeaseDuration", 0);

                TypeTrace<NetworkAccess>.TraceMessage("Forwarding router TCP port {0} to {1}:{2} ({3})", externalPort, internalClient, internalPort, description);

                return new ProcDisposable(() => InvokeAction(service, "DeletePortMapping",
                    "NewRemoteHost", "",
                    "NewExternalPort", externalPort,
                    "NewProtocol", "TCP"));
            }
            catch (Exception ex)
            {
                TypeTrace<NetworkAccess>.TraceWarning("Unable to forward router TCP port {0}: {1}", externalPort, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Forwards the addressable URI's port to the listen URI's port, and asks again at each
        /// interval, since a router drops its forwards when it restarts. Nothing is forwarded
        /// without an addressable URI; a listen URI on one address forwards to that address.
        /// </summary>
        public static IDisposable TryForwardAndMonitorRouterTcpPort(UriBuilder addressableUri, UriBuilder listenUri, string description)
        {
            if (addressableUri == null || listenUri == null)
                return null;

            IPAddress listenAddress;
            if (!IPAddress.TryParse(listenUri.Host, out listenAddress) || listenAddress.Equals(IPAddress.Any))
                listenAddress = null;

            IDisposable portForward = null;
            var syncRoot = new object();
            Proc forward = () =>
            {
                lock (syncRoot)
                    portForward = portForward ?? TryStartForwardingRouterTcpPort(addressableUri.Port, listenUri.Port, listenAddress, description);
            };
            var timer = new Timer(state => forward(), null, TimeSpan.Zero, monitorInterval);

            return new ProcDisposable(() =>
            {
                timer.Dispose();
                lock (syncRoot)
                    portForward.DisposeQuietly();
            });
        }

        public static IDisposable TryTemporarilyOpenWindowsFirewallPort(int port, string description)
        {
            try
            {
                return Singleton<ServerToolkit>.Instance.TryTemporarilyOpenWindowsFirewallPort(port, description);
            }
            catch (Exception ex)
            {
                TypeTrace<NetworkAccess>.TraceWarning("Unable to open firewall port {0}: {1}", port, ex.Message);
                return null;
            }
        }

        sealed class WanConnectionService
        {
            public string ServiceType;
            public Uri ControlUri;
        }

        static WanConnectionService GetWanConnectionService()
        {
            var descriptionUri = new Uri(AppSettingsCache.RouterDescriptionUri.AssertNonNull());
            XDocument description;

            using (var response = ServerExtensions.CreateWebRequest(descriptionUri.ToString(), null, requestTimeoutMilliseconds).GetResponse())
            using (var stream = response.GetResponseStream())
                description = XDocument.Load(stream);

            XNamespace ns = "urn:schemas-upnp-org:device-1-0";
            var baseUri = description.Root.Element(ns + "URLBase").SafeNav(e => new Uri(e.Value)) ?? descriptionUri;
            var service = description.Descendants(ns + "service")
                .FirstOrDefault(s => wanConnectionServiceTypes.Contains((string)s.Element(ns + "serviceType")))
                .AssertNonNull();

            return new WanConnectionService
            {
                ServiceType = (string)service.Element(ns + "serviceType"),
                ControlUri = new Uri(baseUri, (string)service.Element(ns + "controlURL")),
            };
        }

        /// <summary>
        /// Connecting a UDP socket sends nothing; it only picks the local address of the route.
        /// </summary>
        static IPAddress GetLocalAddressTowards(string host)
        {
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Connect(host, 1900);
                return ((IPEndPoint)socket.LocalEndPoint).Address;
            }
        }

        /// <summary>
        /// Arguments come as name, value pairs, in the order the action declares them.
        /// </summary>
        static void InvokeAction(WanConnectionService service, string actionName, params object[] arguments)
        {
            var body = new StringBuilder();
            for (int index = 0; index < arguments.Length; index += 2)
                body.AppendFormat("<{0}>{1}</{0}>", arguments[index], SecurityElement.Escape(Convert.ToString(arguments[index + 1])));

            var envelope = string.Format(
                "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body><u:{0} xmlns:u=\"{1}\">{2}</u:{0}></s:Body></s:Envelope>",
                actionName, service.ServiceType, body);
            var bytes = Encoding.UTF8.GetBytes(envelope);

            var request = (HttpWebRequest)ServerExtensions.CreateWebRequest(service.ControlUri.ToString(), null, requestTimeoutMilliseconds);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=\"utf-8\"";
            request.Headers.Add("SOAPAction", string.Format("\"{0}#{1}\"", service.ServiceType, actionName));

            using (var stream = request.GetRequestStream())
                stream.Write(bytes, 0, bytes.Length);

            // A refused action answers 500 with a SOAP fault, which GetResponse throws.
            request.GetResponse().Close();
        }
    }
}
