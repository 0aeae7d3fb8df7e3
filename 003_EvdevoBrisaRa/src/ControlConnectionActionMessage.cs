/*
 * Control message 68 asking for an action on one connection by ID.
 */
using System;

namespace Evdevo.BrisaRa
{
	[Message(68)]
	public class ControlConnectionActionMessage : ControlMessage
	{
		public int ConnectionID { get; set; }
        public ControlConnectionAction Action { get; set; }
	}
}
