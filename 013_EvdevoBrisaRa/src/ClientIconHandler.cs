using System.Configuration;
using System.Web;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Serves one of the client configuration's icons, named by the Key parameter, as PNG.
    /// </summary>
    public class ClientIconHandler : SingletonHandler
    {
        const string KeyParameterName = "Key";

        public static string GetUrl(ClientConfigKey key)
        {
            return GetUrl(key.ToString());
        }

        /// <summary>
        /// An absolute URL on the host the current request came to, as the Web Start descriptors
        /// resolve icons apart from their codebase.
        /// </summary>
        public static string GetUrl(string key)
        {
            return ConfigurationManager.AppSettings.GetWebServerUri(HttpContext.Current.Request.Url, true, false).ToString()
                + WebConfigurationManager.GetHandlerPath(typeof(ClientIconHandler)) + "?" + KeyParameterName + "=" + HttpUtility.UrlEncode(key);
        }

        public override void ProcessRequest(HttpContext context)
        {
            var iconData = ClientConfig.GetItem<byte[]>(context.Request.QueryString[KeyParameterName]);
            if (iconData == null)
                throw new HttpException(404, "Not found");

            context.Response.ContentType = "image/png";
            context.Response.BinaryWrite(iconData);
        }
    }
}
