using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Evdevo.BrisaRa {
	/// <summary>
	/// The relay's helpers: its channels to the session manager, and lists made on first use.
	/// </summary>
	public static partial class ServerExtensions {
		static ChannelFactory<ISessionManagerChannel> sessionManagerChannelFactory;

		/// <summary>
		/// Made once per domain from the configuration's session manager client endpoint, with the
		/// same fixups as the pooled channels.
		/// </summary>
		public static ChannelFactory<ISessionManagerChannel> SessionManagerChannelFactory {
			get {
				if (sessionManagerChannelFactory == null) {
					var channelFactory = new ChannelFactory<ISessionManagerChannel>(string.Empty);
					channelFactory.Endpoint.Behaviors.FixupServiceBehaviors();
					channelFactory.Endpoint.Binding.FixupServiceBinding(channelFactory.Endpoint.Address.Uri.Scheme);
					sessionManagerChannelFactory = channelFactory;
				}
				return sessionManagerChannelFactory;
			}
		}

		public static void AddSafe<T>(ref IList<T> list, T item) {
			if (list == null) list = new List<T>();
			list.Add(item);
		}

		public static void AddUniqueSafe<T>(ref IList<T> list, T item) {
			if (list == null) list = new List<T>();
			if (!list.Contains(item)) list.Add(item);
		}
	}
}
