using System;

namespace Evdevo.BrisaRa {
	/// <summary>
	/// Adds resources to an executable file; disposing writes them.
	/// </summary>
	public interface IResourceUpdater : IDisposable {
		void AddResource(int resourceType, string resourceName, byte[] data);

		void AddResource(string resourceType, string resourceName, byte[] data);
	}
}
