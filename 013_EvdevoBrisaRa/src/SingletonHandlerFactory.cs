/*
 * Handler factory that finds the compiled type for the requested URL and returns the instance a
 * static map holds for that type. Every request shares that map. ReleaseHandler does nothing, so a
 * returned handler is never disposed or returned anywhere by this factory.
 */
using System.Web;
using System.Web.Compilation;

namespace Evdevo.BrisaRa
{
    public class SingletonHandlerFactory : IHttpHandlerFactory
    {
        static readonly ConcurrentTypeInstanceMap<IHttpHandler> map = new ConcurrentTypeInstanceMap<IHttpHandler>();

        public IHttpHandler GetHandler(HttpContext context, string requestType, string url, string pathTranslated)
        {
            var type = BuildManager.GetCompiledType(url);
            var instance = map.GetInstance(type);
            return instance;
        }

        public void ReleaseHandler(IHttpHandler handler)
        {
        }
    }
}
