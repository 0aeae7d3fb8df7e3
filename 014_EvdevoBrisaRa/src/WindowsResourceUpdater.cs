/*
 * Wraps the Win32 resource-update API: the constructor opens an update session on a file,
 * AddResource stages resources, and Dispose commits them.
 */
using System;

namespace Evdevo.BrisaRa {
	public class WindowsResourceUpdater : FinalizeDisposable, IResourceUpdater {
		nint updateHandle;

		public WindowsResourceUpdater(string filePath) {
			// Passing false keeps the file's existing resources instead of deleting them.
			updateHandle = ServerNativeMethods.BeginUpdateResource(filePath, false);
			if (updateHandle == IntPtr.Zero)
				WindowsExtensions.ThrowLastError();
		}

		protected override void Dispose(bool disposing) {
			// Passing false writes the staged changes rather than discarding them; a failure
			// throws only when disposing is true.
			if (!ServerNativeMethods.EndUpdateResource(updateHandle, false) && disposing)
				WindowsExtensions.ThrowLastError();
		}

		public void AddResource(int resourceType,string resourceName,byte[] data) {
			// The numeric type ID is passed as a pointer-sized value, in the MAKEINTRESOURCE
			// style; language 0 is neutral.
			if (!ServerNativeMethods.UpdateResource(updateHandle, (IntPtr)resourceType, resourceName, 0, data, data.Length))
				WindowsExtensions.ThrowLastError();
		}

		public void AddResource(string resourceType, string resourceName, byte[] data) {
			if (!ServerNativeMethods.UpdateResource(updateHandle, resourceType, resourceName, 0, data, data.Length))
				WindowsExtensions.ThrowLastError();
		}
	}
}
