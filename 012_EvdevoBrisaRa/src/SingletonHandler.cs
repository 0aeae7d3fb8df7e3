using System.Web;

namespace Evdevo.BrisaRa
{
    public abstract class SingletonHandler : IHttpHandler
    {
        /// <summary>
        /// Instances are reused across requests, so subclasses must not keep per-request state.
        /// </summary>
        public bool IsReusable { get { return true; } }
        public abstract void ProcessRequest(HttpContext context);
    }
}
