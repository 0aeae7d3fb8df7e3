using System;
using System.IO;

namespace Evdevo.BrisaRa
{
  /// <summary>
  /// Batches resource edits to an executable. Nothing is written to the file until disposal commits
  /// the edits.
  /// </summary>
  public class ResourceUpdater : FinalizeDisposable
  {
    public ResourceUpdater(string fileName)
    {
      // Passing false keeps the file's existing resources. Only the named resources are added or
      // replaced.
      updateHandle = ServerNativeMethods.BeginUpdateResource(fileName, false);
      if (updateHandle == IntPtr.Zero)
        WindowsExtensions.ThrowLastError();
    }

    protected override void Dispose(bool disposing)
    {
      // This also runs from the finalizer. A failed commit throws.
      if (!ServerNativeMethods.EndUpdateResource(updateHandle, false))
        WindowsExtensions.ThrowLastError();
    }

    public void AddFileResource(string resourceName, string filePath)
    {
      var fileBytes = File.ReadAllBytes(filePath);
      // Language 0 is language-neutral.
      if (!ServerNativeMethods.UpdateResource(updateHandle, FileResourceName, resourceName, 0, fileBytes, fileBytes.Length))
        WindowsExtensions.ThrowLastError();
    }

    public void AddPropertyResource(string propertyName, string propertyValue)
    {
      // Stored as UTF-16 with no terminator, so "1" becomes two bytes, 31 00.
      var propertyBytes = System.Text.Encoding.Unicode.GetBytes(propertyValue);
      if (!ServerNativeMethods.UpdateResource(updateHandle, PropertyResourceName, propertyName, 0, propertyBytes, propertyBytes.Length))
        WindowsExtensions.ThrowLastError();
    }

    private IntPtr updateHandle;

    private const string FileResourceName = "FILES";
    private const string PropertyResourceName = "PROPERTIES";
  }
}
