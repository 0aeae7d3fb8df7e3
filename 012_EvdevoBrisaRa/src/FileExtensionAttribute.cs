/*
 * Attribute tagging a class or method with one file-extension string, settable after construction
 * and returned unchanged by ToString.
 */
namespace Evdevo.BrisaRa
{
  using System;

  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
  public sealed class FileExtensionAttribute : Attribute
  {
    public FileExtensionAttribute(string fileExtension)
    {
      this.FileExtension = fileExtension;
    }

    public string FileExtension { get; set; }

    public override string ToString()
    {
      return this.FileExtension;
    }
  }
}
