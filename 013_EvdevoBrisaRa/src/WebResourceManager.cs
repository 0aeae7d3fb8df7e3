/*
 * Resource manager over the configured web resources directory plus extension-provided packs.
 * LoadResourcePacks yields active extension packs first, then one pack per non-hidden file in the
 * directory. After each refresh, a non-removable sentinel cache item is tied to the directory and
 * the extension runtime; when it is removed, its callback invalidates the cache, so changes
 * trigger a reload.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Caching;

namespace Evdevo.BrisaRa
{
  public class WebResourceManager : ServerResourceManager
  {
    public static readonly WebResourceManager Instance = new WebResourceManager();

    public WebResourceManager() : base(AppSettingsCache.WebResourcesDirectoryPath.GetAppDomainRelativePath(), "Web") {}

    public CacheDependency CreateCacheDependency() => WebExtensions.CreateAggregateCacheDependency(new CacheDependency(new[]
    {
      AppSettingsCache.WebResourcesDirectoryPath.GetAppDomainRelativePath()
    }), ExtensionRuntime.CreateCacheDependency());

    protected override void OnCacheRefreshed()
    {
      base.OnCacheRefreshed();
      // A fresh GUID key per refresh registers a new sentinel each time.
      HttpRuntime.Cache.Insert(Guid.NewGuid().ToString(), new object(), CreateCacheDependency(), Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.NotRemovable, (a, b, c) => InvalidateCache());
    }

    public override IEnumerable<ResourcePack> LoadResourcePacks()
    {
      foreach (var resourcePack in ExtensionRuntime.GetActiveRuntimeObjects<WebResourcesDefinition, ResourcePack>())
        yield return resourcePack;
      foreach (var file in AppSettingsCache.WebResourcesDirectoryPath.GetAppDomainRelativePath().GetNonHiddenFileSystemObjectsIfDirectoryExists())
        yield return LoadResourcePackFromFile(file.FullName);
    }
  }
}
