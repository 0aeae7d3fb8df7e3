namespace Evdevo.BrisaRa
{
  using System;

  /// <summary>
  /// The MIME type of what a class produces, beside its FileExtensionAttribute. ToString yields
  /// the type itself.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
  public sealed class ContentTypeAttribute : Attribute
  {
    public ContentTypeAttribute(string contentType)
    {
      this.ContentType = contentType;
    }

    public string ContentType { get; set; }

    public override string ToString()
    {
      return this.ContentType;
    }
  }
}
