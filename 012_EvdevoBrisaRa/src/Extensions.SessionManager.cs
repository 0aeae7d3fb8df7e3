using System;
using System.Collections.Generic;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Helpers of the session model and of the session manager's channel pool and WCF endpoint.
    /// </summary>
    public static partial class Extensions
    {
        /// <summary>
        /// Combines the seed with the hash code of each value in order; null values count as 0.
        /// </summary>
        public static int GetCombinedHashCode(int seed, IEnumerable<object> values)
        {
            int hashCode = seed;

            foreach (var value in values)
                hashCode = unchecked(hashCode * 31 + (value == null ? 0 : value.GetHashCode()));

            return hashCode;
        }

        /// <summary>
        /// The value, or an empty one in place of null: "", no bytes, version 0.0, address 0.0.0.0.
        /// </summary>
        public static string Coalesce(this string value)
        {
            return value ?? String.Empty;
        }

        public static byte[] Coalesce(this byte[] value)
        {
            return value ?? new byte[0];
        }

        public static Version Coalesce(this Version value)
        {
            return value ?? new Version();
        }

        public static IPAddress Coalesce(this IPAddress value)
        {
            return value ?? IPAddress.Any;
        }

        public static T PopFirst<T>(this LinkedList<T> list)
        {
            var value = list.First.Value;
            list.RemoveFirst();
            return value;
        }

        public static T PopLast<T>(this LinkedList<T> list)
        {
            var value = list.Last.Value;
            list.RemoveLast();
            return value;
        }

        /// <summary>
        /// Monitor.Wait on the object (whose lock the caller holds) for the time given, which is
        /// held between 0 and Int32.MaxValue milliseconds; false when the time ran out.
        /// </summary>
        public static bool WaitSafe(this object syncLock, long milliseconds)
        {
            return Monitor.Wait(syncLock, (int)Math.Max(0, Math.Min(milliseconds, int.MaxValue)));
        }

        /// <summary>
        /// Adds ServiceFixupBehavior, which Mono's WCF needs (see there), to the behaviors of a
        /// session manager endpoint, once.
        /// </summary>
        public static void FixupServiceBehaviors(this KeyedByTypeCollection<IEndpointBehavior> behaviors)
        {
            if (!behaviors.Contains(typeof(ServiceFixupBehavior)))
                behaviors.Add(new ServiceFixupBehavior());
        }

        /// <summary>
        /// Lifts the message size limits of a TCP binding, so that long session lists fit
        /// in one reply.
        /// </summary>
        public static void FixupServiceBinding(this Binding binding, string scheme)
        {
            if (scheme == Uri.UriSchemeNetTcp && binding is NetTcpBinding)
            {
                var netTcpBinding = (NetTcpBinding)binding;
                netTcpBinding.MaxReceivedMessageSize = netTcpBinding.MaxBufferSize = int.MaxValue;
                netTcpBinding.ReaderQuotas.MaxArrayLength = netTcpBinding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            }
        }
    }
}
