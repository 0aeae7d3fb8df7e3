/*
 * Abstract singleton for operations that differ by platform: firewall, configuration,
 * mail-exchange lookup, service hosting, sockets and ASP.NET hosting. Each SingletonType attribute
 * pairs a platform with a type name and an assembly name. Abstract members must be supplied by
 * each concrete toolkit. Virtual members give a default behavior, many of them no-ops or null or
 * false results that a platform can override.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Web;
using System.Web.Configuration;
using System.Web.Handlers;
using System.Web.Script.Serialization;

namespace Evdevo.BrisaRa {
	[SingletonType(Platform.Windows, "Evdevo.BrisaRa.WindowsServerToolkit", "Evdevo.BrisaRa.WindowsServer")]
	[SingletonType(Platform.Mono, "Evdevo.BrisaRa.MonoServerToolkit", "Evdevo.BrisaRa.MonoServer")]
	public abstract class ServerToolkit : Singleton<ServerToolkit> {
		public abstract IDisposable TryTemporarilyOpenWindowsFirewallPort(int port, string description);
		public abstract bool IsWindowsFirewallEnabled();
		public abstract bool IsWindowsFirewallTcpPortAllowed(string exePath, int port);
		public abstract NameValueCollection LoadConfigurationFileAppSettings(string configurationFilePath);
		public abstract IList<string> LookupMailExchangeRecords(string domain);
		public abstract void RunServicesInteractively(IEnumerable<ServiceBaseEx> services, int signalProcessID, int signalNumber);
		public abstract void RunTracingInteractively(params ITraceSource[] sources);
		public abstract ArraySegment<byte> EncodeFileIconAsImage(string path, bool isDirectory);
		public abstract void LaunchUrl(string url);
		public abstract int GetWebServerReloadDelaySeconds();
		public abstract string GetDefaultAccessibleHostName();
		public abstract Socket GetSocketAsyncEventArgsSocket(SocketAsyncEventArgs socketAsyncEventArgs);
		public abstract void SetSocketAsyncEventArgsSocket(SocketAsyncEventArgs socketAsyncEventArgs, Socket socket);
		/// <summary>
		/// Null means there is no serializer behavior to add.
		/// </summary>
		public virtual object TryCreateDataContractSerializerBehavior() { return null; }

		/// <summary>
		/// Any failure is traced and swallowed, so callers can write log entries without guarding
		/// the call.
		/// </summary>
		public virtual void TryWriteEventLogEntry(string source, string message, EventLogEntryType entryType) {
			try { EventLog.WriteEntry(source, message, entryType); } catch (Exception ex) { TypeTrace<Exception>.TraceException(ex); }
		}

		/// <summary>
		/// Skips compression for script resources, image responses, paths that mention .zip, .jar
		/// or .apk, and any request that carries an X-Forwarded-For header.
		/// </summary>
		public virtual bool ShouldCompressResponse(HttpContext context) { return !(context.Handler is ScriptResourceHandler) && !context.Response.ContentType.StartsWith("image/") && !context.Request.PhysicalPath.ContainsAnyIgnoreCase(".zip", ".jar", ".apk") && context.Request.Headers["X-Forwarded-For"] == null; }
		public virtual void EnsureHttpWriterWritable(HttpWriter writer) { }
		public virtual byte[] CreateDummyAcceptBufferIfNeeded(Socket socket) { return null; }
		public virtual void PrepareSystemForAspNet() { }
		public virtual void FixupHttpRuntime() { }
		public virtual void FixupHttpListenerContext(HttpListenerContext context) { }
		public virtual bool IsWindowsAuthenticationSupported() { return false; }
		public virtual bool IsHttpRuntimeShuttingDown() { return false; }
		/// <summary>
		/// Failures are traced and swallowed, so the response goes out without the dependency.
		/// </summary>
		public virtual void TryAddCacheDependency(HttpResponse response, System.Web.Caching.CacheDependency dependency) {
			try { response.AddCacheDependency(dependency); } catch (Exception ex) { TypeTrace<Exception>.TraceException(ex); }
		}
		public virtual bool ShouldKickStartServicesBeforeStart() { return false; }
		/// <summary>
		/// Minimal mode writes only the settings that differ from inherited values.
		/// </summary>
		public virtual void SaveConfiguration(Configuration configuration) { configuration.Save(ConfigurationSaveMode.Minimal); }
		/// <summary>
		/// The cast expects the JSON text to be an array, since any other top-level value throws
		/// InvalidCastException.
		/// </summary>
		public virtual object[] DeserializeToIntermediateObjects(JavaScriptSerializer serializer, string parametersString) { return (object[])serializer.DeserializeObject(parametersString); }

		/// <summary>
		/// Both keys are read from the same machineKey section and returned as their configured
		/// strings.
		/// </summary>
		public virtual void GetConfigurationMachineSectionKeys(out string decryptionKeyString, out string validationKeyString) {
			var machineKeySection = ((MachineKeySection)WebConfigurationManager.GetSection("system.web/machineKey")).AssertNonNull();
			decryptionKeyString = machineKeySection.DecryptionKey;
			validationKeyString = machineKeySection.ValidationKey;
		}

		public virtual MailMessage CreateMailMessage() { return new MailMessage(); }
		public virtual string GetVirtualPath(UriBuilder listenUri) { return listenUri.Path; }
		/// <summary>
		/// By default returns a single endpoint on the IPv4 wildcard address for the given port.
		/// </summary>
		public virtual IPEndPoint[] GetWildcardListenEndPoints(int port) { return new[] { new IPEndPoint(IPAddress.Any, port) }; }
	}
}
