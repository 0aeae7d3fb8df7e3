using System;

namespace Evdevo.BrisaRa
{
	/// <summary>
	/// Number 64 is this type's fixed message number; it must stay unique across all message types.
	/// </summary>
	[Message(64)]
	public class CaptureTimestampMessage : CaptureMessage
	{
		public DateTime Timestamp { get; set; }
	}
}
