/*
 * Issues a per-path token that callers append to URLs as the "__Cache" query parameter, and sets
 * the output-cache policy for handler responses. GetCacheCookie keeps a GUID in HttpRuntime.Cache
 * under the virtual path plus "CacheCookie", tied to a dependency built by the handler for that
 * path. When that dependency fires, the entry drops out and the next call makes a new GUID, so the
 * URL changes. SetBasicResponseCachingFields lets the browser cache only when the request carries
 * the token.
 */
using System;
using System.Web;
using System.Web.Caching;
using System.Web.Compilation;

namespace Evdevo.BrisaRa
{
  public static class CacheCookie
  {
    public const string ParameterName = "__Cache";

    public static void SetBasicResponseCachingFields(HttpContext context, CacheDependency dependency)
    {
      // Browser caching is allowed only for token-bearing URLs, because a new token means a new
      // URL once the content changes.
      context.Response.Cache.SetCacheability(HasCacheCookie(context.Request) ? HttpCacheability.ServerAndPrivate : HttpCacheability.Server);
      context.Response.Cache.SetMaxAge(TimeSpan.MaxValue);
      context.Response.Cache.SetValidUntilExpires(true);
      context.Response.Cache.VaryByHeaders["Accept-Encoding"] = true;
      context.Response.Cache.VaryByContentEncodings["*"] = true;
      context.Response.Cache.VaryByParams["*"] = true;
      context.Response.Cache.SetOmitVaryStar(true);
      Singleton<ServerToolkit>.Instance.TryAddCacheDependency(context.Response, dependency);
    }

    public static bool HasCacheCookie(HttpRequest request) => !(request.QueryString[ParameterName] == null);

    public static string GetCacheCookie(string virtualPath, Type handlerTypeIfBuildManagerIncompatible = null)
    {
      var key = virtualPath + "CacheCookie";
      var objectCookie = HttpRuntime.Cache[key] as string;
      if (!(objectCookie == null))
        return objectCookie;
      objectCookie = Guid.NewGuid().ToString();
      // The handler comes from the given type when one is passed, otherwise from BuildManager
      // compiling the virtual path; its CreateCacheDependency receives the mapped physical path.
      HttpRuntime.Cache.Insert(key, objectCookie, (handlerTypeIfBuildManagerIncompatible.SafeNav(t => Activator.CreateInstance(handlerTypeIfBuildManagerIncompatible)) ?? BuildManager.CreateInstanceFromVirtualPath(virtualPath, typeof (IHttpHandler))).As<ICacheDependencyCreator>().SafeNav(c => c.CreateCacheDependency(virtualPath.MapPath())));
      return objectCookie;
    }

    public static string AppendToUrl(string virtualPath, Type handlerTypeIfBuildManagerIncompatible = null) => virtualPath.EncodeUrl(ParameterName, GetCacheCookie(virtualPath, handlerTypeIfBuildManagerIncompatible));
  }
}
