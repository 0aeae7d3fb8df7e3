using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace Evdevo.BrisaRa.Tests
{
    static class TestPaths
    {
        /// <summary>
        /// The checkout: the first folder above the tests' output that holds the solution.
        /// </summary>
        public static readonly string RepositoryRoot = FindRepositoryRoot();

        /// <summary>
        /// A fresh install root in the temp folder with a copy of the repository's Bin, web
        /// resources, pages and web.config.
        /// </summary>
        public static string CreateInstallRoot(string prefix)
        {
            var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), prefix + Path.GetRandomFileName())).FullName;
            foreach (var directory in new[] { "Bin", "App_WebResources" })
            {
                Directory.CreateDirectory(Path.Combine(root, directory));
                foreach (var file in Directory.GetFiles(Path.Combine(RepositoryRoot, directory)))
                    File.Copy(file, Path.Combine(root, directory, Path.GetFileName(file)));
            }
            foreach (var file in Directory.GetFiles(RepositoryRoot, "*.as?x").Concat(new[] { Path.Combine(RepositoryRoot, "web.config") }))
                File.Copy(file, Path.Combine(root, Path.GetFileName(file)));
            return root;
        }

        /// <summary>
        /// A GET, or a form POST when a form is given, with the cookies; an error status comes
        /// back as the response.
        /// </summary>
        public static HttpWebResponse Send(string uri, CookieContainer cookies, IDictionary<string, string> form = null, Action<HttpWebRequest> prepare = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect = false;
            request.CookieContainer = cookies;
            request.Timeout = 120000;
            prepare?.Invoke(request);
            if (form != null)
            {
                var body = Encoding.UTF8.GetBytes(string.Join("&", form.Select(f => HttpUtility.UrlEncode(f.Key) + "=" + HttpUtility.UrlEncode(f.Value))));
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                using (var stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
            }
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return (HttpWebResponse)ex.Response;
            }
        }

        /// <summary>Sets an appSettings value of the install root's web.config.</summary>
        public static void SetAppSetting(string root, string key, string value)
        {
            var path = Path.Combine(root, "web.config");
            var document = XDocument.Load(path);
            document.Root.Element("appSettings").Elements("add").Single(e => (string)e.Attribute("key") == key).SetAttributeValue("value", value);
            document.Save(path);
        }

        /// <summary>A loopback port that was free a moment ago.</summary>
        public static int GetFreeLoopbackPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static string FindRepositoryRoot()
        {
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "BrisaRa.slnx")))
                directory = directory.Parent;
            return directory.FullName;
        }
    }
}
