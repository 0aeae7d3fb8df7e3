/*
 * Loads web resource definitions from extensions: the component's source file is resolved to a
 * physical path and read as a resource pack through the shared WebResourceManager.
 */
using System;

namespace Evdevo.BrisaRa
{
  public class ResourcesLoader : IExtensionComponentLoader<WebResourcesDefinition>
  {
    public object LoadRuntimeObject(ExtensionRuntime extensionRuntime, ExtensionComponent component, Type runtimeObjectType)
    {
      var componentSourceFilePhysicalPath = extensionRuntime.GetComponentSourceFilePhysicalPath(component);
      return ((ResourceManagerEx) WebResourceManager.Instance).LoadResourcePackFromFile(componentSourceFilePhysicalPath);
    }
  }
}
