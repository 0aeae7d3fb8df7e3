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

  /// <summary>
  /// Marks a loader as the one for components of type TComponent; the runtime finds it among the
  /// plug-in types.
  /// </summary>
  public interface IExtensionComponentLoader<TComponent> : IExtensionComponentLoader
  {
  }
}
