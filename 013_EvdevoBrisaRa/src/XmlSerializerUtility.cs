/*
 * Keeps one XML-loaded object per physical file in ASP.NET application state.
 * GetApplicationInstance maps the virtual path, returns the cached object, or loads it with
 * TryXmlLoad, falling back to a new T when that yields null, and caches it. SafeSave maps the path
 * the same way and writes the given object with SafeXmlSave. Both need a current HttpContext.
 */
using System.Diagnostics.CodeAnalysis;
using System.Web;
using System.Xml.Serialization;
using Evdevo.BrisaRa;

namespace Evdevo.BrisaRa {
  static class XmlSerializerUtility {
    public static T GetApplicationInstance<T>(string virtualFilePath) where T : class, new() {
      virtualFilePath.AssertArgumentNonNull();

      var context = HttpContext.Current.AssertNonNull();

      var filePath = context.Request.MapPath(virtualFilePath);

      var obj = context.Application[filePath] as T;
      if (obj == null)
        lock (context.Application) {
          // Checked again under the lock so two concurrent first requests do not both load and add
          // the file.
          obj = context.Application[filePath] as T;
          if (obj == null) {
            obj = ServerExtensions.TryXmlLoad<T>(filePath) ?? new T();
            context.Application.Add(filePath, obj);
          }
        }

      return obj;
    }

    public static void SafeSave<T>(T obj, string virtualFilePath) {
      obj.AssertArgumentNonNull();
      virtualFilePath.AssertArgumentNonNull();

      var context = HttpContext.Current.AssertNonNull();

      var filePath = context.Request.MapPath(virtualFilePath);

      ServerExtensions.SafeXmlSave(filePath, obj);
    }
  }
}
