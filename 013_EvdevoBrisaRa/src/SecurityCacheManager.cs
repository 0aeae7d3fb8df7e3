/*
 * Caches security data in the ASP.NET cache, with every entry depending on one "Security" key.
 * Invalidate replaces that key, which evicts every dependent entry at once.
 */
using System.Web;
using System.Web.Caching;

namespace Evdevo.BrisaRa
{
    public static class SecurityCacheManager
    {
        public static void Invalidate()
        {
            HttpContext.Current.AssertNonNull().Cache.Insert("Security", new object());
        }

        public static object Lookup(string key)
        {
            return HttpContext.Current.AssertNonNull().Cache[key];
        }

        public static void Insert(string key, object value)
        {
            var cache = HttpContext.Current.Cache.AssertNonNull();

            // The key is created when missing, so the dependency below has an existing item to
            // watch.
            if(cache["Security"] == null)
            {
                HttpContext.Current.Cache.Insert("Security", new object());
            }

            // Entries also expire on their own under the absolute and sliding times from
            // ServerConstants.
            cache.Insert(key, value, new CacheDependency(new string[0], new[] { "Security" }), ServerConstants.SecurityCacheAbsoluteExpiration, ServerConstants.SecurityCacheSlidingExpiration);
        }
    }
}
