/*
 * Exposes a controller of type T across processes through .NET Remoting over an IPC channel. The
 * server calls RegisterServer to open a channel and publish SimpleRemoter<T> as a client-activated
 * type, storing a factory in a static field shared by that closed generic type. A client calls
 * CreateClientController, which activates a SimpleRemoter<T> inside the server process and calls
 * CreateController there, so the factory runs on the server side.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;

namespace Evdevo.BrisaRa
{
    public class SimpleRemoter<T> : MarshalByRefObject
    {
        static Func<T> controllerCreator;

        public T CreateController()
        {
            return controllerCreator();
        }

        static void RegisterChannel(string name)
        {
            // The world SID is translated to its account name so authorizedGroup gets the name the
            // local system uses.
            var worldSecurityIdentifier = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            var worldNTAccount = (NTAccount)worldSecurityIdentifier.Translate(typeof(NTAccount));

            var properties = new Hashtable();
            properties["name"] = name;
            properties["portName"] = name;
            properties["authorizedGroup"] = worldNTAccount.ToString();
            properties["typeFilterLevel"] = "Low";

            IpcChannel channel = new IpcChannel(properties, new BinaryClientFormatterSinkProvider(properties, null), new BinaryServerFormatterSinkProvider(properties, null));

            ChannelServices.RegisterChannel(channel, false);
        }

        public static void RegisterServer(string name, Func<T> controllerCreator)
        {
            // The "S" suffix must match the one CreateClientController puts into the server URL.
            RegisterChannel(name + "S");
            RemotingConfiguration.RegisterActivatedServiceType(typeof(SimpleRemoter<T>));

            // Set after registration, so a client activating before this line would find the
            // factory still null.
            SimpleRemoter<T>.controllerCreator = controllerCreator;
        }

        public static T CreateClientController(string name)
        {
            string serverAddress = string.Format("ipc://{0}S/", name);
            var simpleRemoter = (SimpleRemoter<T>)Activator.CreateInstance(typeof(SimpleRemoter<T>), null, new object[] { new UrlAttribute(serverAddress) });

            return simpleRemoter.CreateController();
        }
    }
}
