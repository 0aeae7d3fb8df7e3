using System;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using System.Text;
using System.Web;

namespace Evdevo.BrisaRa {
	/// <summary>
	/// Helpers only the server uses: settings, web requests, files and instance identity.
	/// </summary>
	public static partial class ServerExtensions {
		/// <summary>
		/// Writes each string of the .resx file as a line of a Java properties file, in the file's
		/// order. Properties files are ISO-8859-1, so every character outside printable ASCII is
		/// written as a \uXXXX escape; backslash, line breaks and tabs are escaped, and in keys also
		/// the separators (=, :, space) and the comment marks # and !.
		/// </summary>
		public static void WriteResXToProperties(string resXFilePath, Stream propertiesStream) {
			using (var reader = new ResXResourceReader(resXFilePath)) {
				var writer = new StreamWriter(propertiesStream, Encoding.GetEncoding("ISO-8859-1"));
				foreach (DictionaryEntry entry in reader)
					if (entry.Value is string)
						writer.Write(EscapeProperty((string)entry.Key, true) + "=" + EscapeProperty((string)entry.Value, false) + "\n");
				writer.Flush();
			}
		}

		static string EscapeProperty(string text, bool isKey) {
			var builder = new StringBuilder();
			for (int index = 0; index < text.Length; index++) {
				char c = text[index];
				switch (c) {
					case '\\': builder.Append("\\\\"); break;
					case '\n': builder.Append("\\n"); break;
					case '\r': builder.Append("\\r"); break;
					case '\t': builder.Append("\\t"); break;
					case '\f': builder.Append("\\f"); break;
					case '=': case ':': case '#': case '!':
						builder.Append(isKey ? "\\" + c : c.ToString()); break;
					case ' ':
						// A value keeps inner spaces; only its leading ones would be dropped on load.
						builder.Append(isKey || index == 0 ? "\\ " : " "); break;
					default:
						if (c < 0x20 || c > 0x7e) builder.AppendFormat("\\u{0:X4}", (int)c);
						else builder.Append(c);
						break;
				}
			}
			return builder.ToString();
		}

		/// <summary>
		/// The address of the web server as the settings give it: the addressable URI when set,
		/// else the listen URI, whose wildcard or empty host becomes the platform's default
		/// accessible host name. With a request URI, its host (and port) can take the place of the
		/// configured ones, so links follow the address the client used.
		/// </summary>
		public static UriBuilder GetWebServerUri(this NameValueCollection appSettings, Uri requestUri, bool useRequestHost, bool useRequestPort) {
			var addressableUri = appSettings[ServerConstants.WebServerAddressableUriSettingsKey];
			var uriBuilder = !string.IsNullOrEmpty(addressableUri)
				? addressableUri.ParsePossibleUriPrefix()
				: appSettings[ServerConstants.WebServerListenUriSettingsKey].AssertNonNull().ParsePossibleUriPrefix();
			if (string.IsNullOrEmpty(uriBuilder.Host) || ServerConstants.ListenUriWildcards.Contains(uriBuilder.Host) || uriBuilder.Host == IPAddress.Any.ToString())
				uriBuilder.Host = Singleton<ServerToolkit>.Instance.GetDefaultAccessibleHostName();
			if (requestUri != null && useRequestHost) uriBuilder.Host = requestUri.Host;
			if (requestUri != null && useRequestPort) uriBuilder.Port = requestUri.Port;
			return uriBuilder;
		}

		/// <summary>
		/// The addresses an outside checker is asked to reach: the web server's and the relay's.
		/// </summary>
		public static NameValueCollection GetExternalAccessibilityCheckParameters(NameValueCollection appSettings, Uri requestUri) {
			return new NameValueCollection {
				{ "WebServerUri", appSettings.GetWebServerUri(requestUri, requestUri != null, false).ToString() },
				{ "RelayUri", appSettings[ServerConstants.RelayAddressableUriSettingsKey] ?? appSettings[ServerConstants.RelayListenUriSettingsKey] },
			};
		}

		/// <summary>
		/// A GET request whose parameters, if any, are added to the query string.
		/// </summary>
		public static WebRequest CreateWebRequest(string url, NameValueCollection parameters, int timeoutMilliseconds) {
			if (parameters != null && parameters.Count != 0)
				url += (url.Contains("?") ? "&" : "?") + string.Join("&", parameters.AllKeys.Select(k => HttpUtility.UrlEncode(k) + "=" + HttpUtility.UrlEncode(parameters[k])));
			var webRequest = WebRequest.Create(url);
			webRequest.Timeout = timeoutMilliseconds;
			return webRequest;
		}

		/// <summary>
		/// Identifies this installation: the machine and the folder the server runs from.
		/// </summary>
		public static int GetInstanceHashCode() {
			return Extensions.GetCombinedHashCode(Toolkit.Instance.GetMachineGuid().GetHashCode(), AppDomain.CurrentDomain.BaseDirectory.ToLowerInvariant());
		}

		/// <summary>
		/// Asks the configured time server (SNTP, UDP port 123) for the current UTC time.
		/// </summary>
		public static DateTime GetNetworkTime(TimeSpan timeout) {
			var request = new byte[48];
			request[0] = 0x1B; // version 3, client mode
			using (var udpClient = new UdpClient()) {
				udpClient.Client.ReceiveTimeout = (int)timeout.TotalMilliseconds;
				udpClient.Connect(AppSettingsCache.NetworkTimeServer.AssertNonNull(), 123);
				udpClient.Send(request, request.Length);
				IPEndPoint remoteEndPoint = null;
				var response = udpClient.Receive(ref remoteEndPoint);
				// Transmit timestamp: seconds and fraction since 1900, big-endian, at byte 40.
				ulong seconds = (ulong)response[40] << 24 | (ulong)response[41] << 16 | (ulong)response[42] << 8 | response[43];
				ulong fraction = (ulong)response[44] << 24 | (ulong)response[45] << 16 | (ulong)response[46] << 8 | response[47];
				return new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(seconds * 1000 + fraction * 1000 / 0x100000000L);
			}
		}

		/// <summary>
		/// Writes through a temporary file beside the target and then puts it in place, so a failed
		/// save leaves the old file whole.
		/// </summary>
		public static void SafeSave(this string filePath, Proc<Stream> saveProc) {
			var temporaryFilePath = filePath + ".tmp";
			using (var stream = File.Create(temporaryFilePath)) saveProc(stream);
			if (File.Exists(filePath)) File.Replace(temporaryFilePath, filePath, null);
			else File.Move(temporaryFilePath, filePath);
		}
	}
}
