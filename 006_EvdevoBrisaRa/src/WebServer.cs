using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// The root object of the ASP.NET domain that ApplicationHost creates. It listens on
    /// WebServerListenUri (and WebServerAlternateListenUri when set) and hands each request to
    /// ASP.NET through a worker request. When ASP.NET unloads its domain (web.config changed) the
    /// listener goes with it, and the service starts a new domain.
    /// </summary>
    public class WebServer : AppDomainRoot
    {
        readonly HttpListener listener = new HttpListener();

        public WebServer()
        {
            Singleton<ServerToolkit>.Instance.PrepareSystemForAspNet();
            Singleton<ServerToolkit>.Instance.FixupHttpRuntime();

            foreach (var settingsKey in new[] { ServerConstants.WebServerListenUriSettingsKey, ServerConstants.WebServerAlternateListenUriSettingsKey })
            {
                // A listen address is a prefix such as http://*:8040/, which must end with a slash.
                var listenUri = AppSettingsCache.AppSettings[settingsKey];
                if (!string.IsNullOrEmpty(listenUri))
                    listener.Prefixes.Add(listenUri.EndsWith("/") ? listenUri : listenUri + "/");
            }

            listener.Start();
            listener.BeginGetContext(OnGetContext, null);
        }

        void OnGetContext(IAsyncResult asyncResult)
        {
            HttpListenerContext context;

            try
            {
                context = listener.EndGetContext(asyncResult);
            }
            catch (Exception ex) when (ex is ObjectDisposedException || ex is HttpListenerException || ex is InvalidOperationException)
            {
                // The listener was closed.
                return;
            }

            listener.BeginGetContext(OnGetContext, null);

            Singleton<ServerToolkit>.Instance.FixupHttpListenerContext(context);
            HttpRuntime.ProcessRequest(new ListenerWorkerRequest(context));
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
                ((IDisposable)listener).DisposeQuietly();
        }

        /// <summary>
        /// One request of the listener as ASP.NET sees it: the path up to the first existing file
        /// is the file path, the rest the path info.
        /// </summary>
        class ListenerWorkerRequest : HttpWorkerRequest
        {
            readonly HttpListenerContext context;
            readonly string filePath, pathInfo;

            public ListenerWorkerRequest(HttpListenerContext context)
            {
                this.context = context;

                var uriPath = context.Request.Url.AbsolutePath;
                filePath = uriPath;
                pathInfo = string.Empty;

                for (int slashIndex = uriPath.IndexOf('/', 1); slashIndex != -1; slashIndex = uriPath.IndexOf('/', slashIndex + 1))
                    if (File.Exists(MapPath(uriPath.Substring(0, slashIndex))))
                    {
                        filePath = uriPath.Substring(0, slashIndex);
                        pathInfo = uriPath.Substring(slashIndex);
                        break;
                    }
            }

            public override string GetUriPath() { return Uri.UnescapeDataString(context.Request.Url.AbsolutePath); }
            public override string GetFilePath() { return Uri.UnescapeDataString(filePath); }
            public override string GetPathInfo() { return Uri.UnescapeDataString(pathInfo); }
            public override string GetFilePathTranslated() { return MapPath(GetFilePath()); }
            public override string GetQueryString() { return context.Request.Url.Query.TrimStart('?'); }
            public override string GetRawUrl() { return context.Request.RawUrl; }
            public override string GetHttpVerbName() { return context.Request.HttpMethod; }
            public override string GetHttpVersion() { return "HTTP/" + context.Request.ProtocolVersion; }
            public override string GetProtocol() { return context.Request.IsSecureConnection ? "https" : "http"; }
            public override bool IsSecure() { return context.Request.IsSecureConnection; }
            public override string GetServerName() { return context.Request.Url.Host; }
            public override string GetLocalAddress() { return context.Request.LocalEndPoint.Address.ToString(); }
            public override int GetLocalPort() { return context.Request.LocalEndPoint.Port; }
            public override string GetRemoteAddress() { return context.Request.RemoteEndPoint.Address.ToString(); }
            public override int GetRemotePort() { return context.Request.RemoteEndPoint.Port; }
            public override string GetAppPath() { return HttpRuntime.AppDomainAppVirtualPath; }
            public override string GetAppPathTranslated() { return HttpRuntime.AppDomainAppPath; }

            public override string MapPath(string virtualPath)
            {
                var appPath = HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/');
                var relativePath = virtualPath.StartsWith(appPath, StringComparison.OrdinalIgnoreCase) ? virtualPath.Substring(appPath.Length) : virtualPath;
                return Path.Combine(HttpRuntime.AppDomainAppPath, relativePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
            }

            public override string GetKnownRequestHeader(int index) { return context.Request.Headers[GetKnownRequestHeaderName(index)]; }
            public override string GetUnknownRequestHeader(string name) { return context.Request.Headers[name]; }

            public override string[][] GetUnknownRequestHeaders()
            {
                return context.Request.Headers.AllKeys
                    .Where(name => GetKnownRequestHeaderIndex(name) == -1)
                    .Select(name => new[] { name, context.Request.Headers[name] })
                    .ToArray();
            }

            public override bool IsEntireEntityBodyIsPreloaded() { return false; }
            public override byte[] GetPreloadedEntityBody() { return null; }
            public override int ReadEntityBody(byte[] buffer, int size) { return context.Request.InputStream.Read(buffer, 0, size); }

            public override void SendStatus(int statusCode, string statusDescription)
            {
                context.Response.StatusCode = statusCode;
                context.Response.StatusDescription = statusDescription;
            }

            public override void SendKnownResponseHeader(int index, string value)
            {
                // The listener sets the framing headers itself from these properties.
                switch (index)
                {
                    case HeaderContentLength: context.Response.ContentLength64 = long.Parse(value); break;
                    case HeaderContentType: context.Response.ContentType = value; break;
                    case HeaderTransferEncoding: context.Response.SendChunked = true; break;
                    case HeaderConnection: context.Response.KeepAlive = !string.Equals(value, "close", StringComparison.OrdinalIgnoreCase); break;
                    case HeaderKeepAlive: break;
                    default: SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); break;
                }
            }

            public override void SendUnknownResponseHeader(string name, string value)
            {
                context.Response.Headers.Add(name, value);
            }

            public override void SendResponseFromMemory(byte[] data, int length)
            {
                context.Response.OutputStream.Write(data, 0, length);
            }

            public override void SendResponseFromFile(string filename, long offset, long length)
            {
                using (var fileStream = File.OpenRead(filename))
                {
                    fileStream.Seek(offset, SeekOrigin.Begin);
                    fileStream.WriteTo(context.Response.OutputStream, length);
                }
            }

            public override void SendResponseFromFile(IntPtr handle, long offset, long length)
            {
                throw new NotSupportedException();
            }

            public override void FlushResponse(bool finalFlush)
            {
                context.Response.OutputStream.Flush();
            }

            public override void EndOfRequest()
            {
                context.Response.Close();
            }
        }
    }
}
