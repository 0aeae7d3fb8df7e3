using System;
using System.Collections.Generic;
using System.Linq;

namespace Evdevo.BrisaRa
{
	public class ExtensionRuntimeComponent
	{
		private ExtensionRuntimeComponent()
		{
		}

		/// <summary>
		/// Version bounds are checked once here, so a component outside the range never reaches
		/// Active and TryGetRuntimeObject will not try to load it.
		/// </summary>
		public static ExtensionRuntimeComponent Create(ExtensionComponent component)
		{
			ExtensionRuntimeComponent result = new ExtensionRuntimeComponent() { Status = ExtensionRuntimeStatus.Active, Component = component, RuntimeObjects = new List<object>() };

			try
			{
				result.MinProductVersionInclusive = component.MinProductVersionInclusive.SafeNav(v => new Version(v));
				result.MaxProductVersionExclusive = component.MaxProductVersionExclusive.SafeNav(v => new Version(v));

				// Min is inclusive: with min 5.0 and product 5.0 the component stays Active, while
				// product 4.9 fails.
				if (result.MinProductVersionInclusive != null && result.MinProductVersionInclusive > Constants.ProductVersion)
				{
					result.Status = ExtensionRuntimeStatus.IncorrectVersion;
					result.LoadMessage = String.Format("Component requires version {0} or higher, but product version is {1}", result.MinProductVersionInclusive, Constants.ProductVersion);
				}
				// Max is exclusive: with max 6.0 and product 6.0 the component is rejected. If
				// both bounds fail, the max message overwrites the min message.
				if (result.MaxProductVersionExclusive != null && result.MaxProductVersionExclusive <= Constants.ProductVersion)
				{
					result.Status = ExtensionRuntimeStatus.IncorrectVersion;
					result.LoadMessage = String.Format("Component requires version lower than {0}, but product version is {1}", result.MaxProductVersionExclusive, Constants.ProductVersion);
				}
			}
			catch (Exception ex)
			{
				result.Status = ExtensionRuntimeStatus.LoadError;
				result.LoadMessage = ex.Message;
			}

			return result;
		}

		protected List<object> RuntimeObjects { get; private set; }

		protected ExtensionComponent Component { get; private set; }

		public bool IsComponentOfType<T>()
		{
			return Component is T;
		}

		/// <summary>
		/// Returns the first cached object assignable to T, or loads one through every registered
		/// loader for the component's type. Any failure marks both this component and the runtime
		/// as LoadError, and later calls then return null.
		/// </summary>
		public T TryGetRuntimeObject<T>(ExtensionRuntime extensionRuntime)
			where T : class
		{
			// Locking the list makes two concurrent callers share a single load instead of each
			// adding its own object.
			lock (RuntimeObjects)
			{
				T result = RuntimeObjects.Select(ro => ro as T).Where(ro => ro != null).FirstOrDefault();

				if (Status == ExtensionRuntimeStatus.Active && result == null)
				{
					try
					{
						Type extensionComponentLoaderType = typeof(IExtensionComponentLoader<>).MakeGenericType(Component.GetType());
						IEnumerable<Type> loaderTypes = PluginAttribute.GetPluginTypes(extensionComponentLoaderType);

						// First() throws when no loader is registered for this component type, and
						// that turns into a LoadError below.
						IExtensionComponentLoader extensionComponentLoaderForCount = (IExtensionComponentLoader)Activator.CreateInstance(loaderTypes.First());

						IEnumerable<IExtensionComponentLoader> loaders = PluginAttribute.GetPluginTypes(extensionComponentLoaderType).Select(lt => (IExtensionComponentLoader)Activator.CreateInstance(lt));
						IEnumerable<T> loadResults = loaders.Select(l => l.LoadRuntimeObject(extensionRuntime, Component, typeof(T)) as T);

						// Loaders are evaluated lazily in registration order, so the first
						// non-null result wins and later loaders are never constructed.
						result = loadResults.Where(ro => ro != null).FirstOrDefault();

						if (result == null)
						{
							throw new InvalidOperationException(String.Format("Requested object type '{0}' from loader but got unmatching object", typeof(T)));
						}

						RuntimeObjects.Add(result);
					}
					catch (Exception ex)
					{
						extensionRuntime.TrySetLoadError(ex.Message);
						Status = ExtensionRuntimeStatus.LoadError;
						LoadMessage = ex.Message;
					}
				}

				return result;
			}
		}

		public string GetSourceFile()
		{
			return Component.SourceFile;
		}

		public ExtensionRuntimeStatus Status { get; private set; }

		public string LoadMessage { get; private set; }

		public Version MinProductVersionInclusive { get; private set; }

		public Version MaxProductVersionExclusive { get; private set; }
	}
}
