using System;
using System.Collections.Generic;

namespace Evdevo.BrisaRa {
	public static partial class ServerExtensions {
		/// <summary>
		/// The title the clients show: the client configuration's ApplicationTitle, else the
		/// product's.
		/// </summary>
		public static string GetApplicationTitleClient() {
			return ClientConfig.GetItem<string>(ClientConfigKey.ApplicationTitle) ?? ClientLaunchParameters.ApplicationTitle;
		}

		/// <summary>
		/// The client types' attachments as Java system properties: "file://0/" and the attachment's
		/// name (after "jnlp.", which Web Start passes on to the application, when asked for), the
		/// content in base64. An attachment whose base64 is longer than the limit is left out.
		/// </summary>
		public static IEnumerable<Tuple<string, string>> GetJavaPropertyBase64AttachmentArguments(bool isWebStart, int maxValueLength, params ClientType[] clientTypes) {
			foreach (var attachment in ClientConfig.GetAttachments(clientTypes)) {
				var value = Convert.ToBase64String(attachment.Value);
				if (value.Length <= maxValueLength)
					yield return Tuple.Create((isWebStart ? "jnlp." : string.Empty) + "file://0/" + attachment.Key, value);
			}
		}
	}
}
