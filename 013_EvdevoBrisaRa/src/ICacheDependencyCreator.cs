/*
 * Contract for building a cache dependency from a physical file path.
 */
using System.Web.Caching;

namespace Evdevo.BrisaRa
{
  public interface ICacheDependencyCreator
  {
    CacheDependency CreateCacheDependency(string physicalPath);
  }
}
