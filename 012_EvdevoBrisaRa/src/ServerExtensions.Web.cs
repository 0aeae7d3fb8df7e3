using System;

namespace Evdevo.BrisaRa {
	public static partial class ServerExtensions {
		public static TimeSpan Max(TimeSpan value1, TimeSpan value2) {
			return value1 > value2 ? value1 : value2;
		}
	}
}
