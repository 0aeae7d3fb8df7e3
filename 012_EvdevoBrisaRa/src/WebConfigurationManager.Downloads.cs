using System;
using System.Web.Configuration;

namespace Evdevo.BrisaRa {
	public static partial class WebConfigurationManager {
		/// <summary>
		/// The path (as written, such as "Bin/*.application") of the system.web/httpHandlers
		/// entry that names the handler type.
		/// </summary>
		public static string GetHandlerPath(Type handlerType) {
			var handlers = GetSection<HttpHandlersSection>().Handlers;
			for (int i = 0; i < handlers.Count; i++)
				if (handlers[i].Type.Split(',')[0].Trim() == handlerType.FullName)
					return handlers[i].Path;
			throw new InvalidOperationException("No handler path for " + handlerType.FullName);
		}
	}
}
