/*
 * Loads web service references from extensions: it resolves the component's virtual path and
 * returns WebServiceBase.GetWebServiceInfo for that path.
 */
using System;

namespace Evdevo.BrisaRa
{
  public class WebServiceLoader : IExtensionComponentLoader<WebServiceReference>
  {
    public object LoadRuntimeObject(ExtensionRuntime extensionRuntime, ExtensionComponent component, Type runtimeObjectType)
    {
      var componentSourceFileVirtualPath = extensionRuntime.GetComponentSourceFileVirtualPath(component);
      return WebServiceBase.GetWebServiceInfo(componentSourceFileVirtualPath);
    }
  }
}
