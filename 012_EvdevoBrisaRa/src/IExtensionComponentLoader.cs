using System;

namespace Evdevo.BrisaRa
{
  public interface IExtensionComponentLoader
  {
    /// <summary>
    /// Creates an extension component's runtime object of the requested type.
    /// </summary>
    object LoadRuntimeObject(ExtensionRuntime extensionRuntime, ExtensionComponent component, Type runtimeObjectType);
  }
}
