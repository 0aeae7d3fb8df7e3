/*
 * Serves stylesheets through a small preprocessor and also serves large resources they reference.
 * ReadAndFixUrls reads the file, inlines @import targets recursively, embeds small url() files as
 * base64 data URIs and rewrites the rest to application-rooted paths. It records every file read
 * so the cache dependency covers them. ProcessRequest then resolves @resource references, removes
 * @mixin blocks and "$name: value;" lines into maps, and expands $name and @include until none
 * remain. With no "r" query value the CSS is written; with one, the byte resource of that key is
 * written instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Caching;
using System.Web.UI;

namespace Evdevo.BrisaRa
{
  public class StyleSheetHandler : SingletonHandler, ICacheDependencyCreator
  {
    private readonly Regex urlExpression = new Regex("(@import\\s+)?url\\((.+?)\\)(\\s*;)?", RegexOptions.Multiline);
    /// <summary>
    /// Matches "$name: value;" at a line start; group 1 is the name, group 2 the value.
    /// </summary>
    private readonly Regex setVariableExpression = new Regex("^\\$(\\w+):(.+);", RegexOptions.Multiline);
    private readonly Regex useVariableExpression = new Regex("\\$(\\w+)");
    /// <summary>
    /// The body runs lazily from the brace to the first "}" that starts a line, and Singleline lets
    /// it span lines.
    /// </summary>
    private readonly Regex defineMixinExpression = new Regex("^@mixin\\s+([\\w\\-]+)\\s*\\{(.*?)\\n\\}\\s*", RegexOptions.Singleline | RegexOptions.Multiline);
    private readonly Regex useMixinExpression = new Regex("@include\\s+([\\w\\-]+)\\s*;");
    private readonly Regex useResourceExpression = new Regex("@resource\\s+([\\w\\.]+)");

    /// <summary>
    /// Walks the same files as ProcessRequest, only to collect their paths for CacheCookie.
    /// </summary>
    public CacheDependency CreateCacheDependency(string physicalPath)
    {
      var dependentFilePathsToPopulate = new List<string>();
      ReadAndFixUrls(dependentFilePathsToPopulate, physicalPath);
      return CreateCacheDependency(dependentFilePathsToPopulate);
    }

    /// <summary>
    /// Adds the resource manager's dependency, so changed resources also invalidate cached output.
    /// </summary>
    private CacheDependency CreateCacheDependency(IList<string> dependentFilePaths) => WebExtensions.CreateAggregateCacheDependency(new CacheDependency(dependentFilePaths.ToArray()), WebResourceManager.Instance.CreateCacheDependency());

    public override void ProcessRequest(HttpContext context)
    {
      var mixinMap = new Dictionary<string, string>();
      var variableMap = new Dictionary<string, string>();
      var resourceReferenceMap = new Dictionary<object, object>();
      var dependentFilePathsToPopulate = new List<string>();
      // Resources are resolved before mixins and variables are collected, so @resource inside a
      // definition is already replaced when the definition is stored.
      var str = ReadAndFixUrls(dependentFilePathsToPopulate, context.Request.PhysicalPath).Replace(useResourceExpression, m =>
      {
        try
        {
          var key = m.Groups[1].Value;
          var objectReference = ((ResourceManagerEx) WebResourceManager.Instance).GetObject(key);
          var num = objectReference.As<byte[]>().SafeNav(a => a.Length);
          resourceReferenceMap[key] = objectReference;
          // A byte resource over 10000 bytes becomes a URL back to this stylesheet with r=key and
          // __Cache set to the length; smaller byte arrays are inlined and other objects use
          // ToClientString.
          if (num > 10000)
            return "url(" + context.Request.Path.EncodeUrl("r", key, "__Cache", num) + ")";
          return !(objectReference is byte[] bytes) ? objectReference.ToClientString() : GetBase64UrlDeclaration(bytes);
        }
        catch
        {
          // A failed lookup removes the reference from the output.
          return string.Empty;
        }
      }).Replace(defineMixinExpression, m =>
      {
        mixinMap[m.Groups[1].Value] = m.Groups[2].Value.Trim();
        return string.Empty;
      }).Replace(setVariableExpression, m =>
      {
        variableMap[m.Groups[1].Value] = m.Groups[2].Value.Trim();
        return string.Empty;
      });
      // Variables and mixins expand in one loop, so each can refer to the other.
      Func<string, string> func = v => ReplaceUntilComplete(v, Tuple.Create(useVariableExpression, variableMap), Tuple.Create(useMixinExpression, mixinMap));
      var str1 = str.SafeNav(func);
      // The CSS branch below overrides this cacheability with ServerAndPrivate and a maximum
      // expiry.
      CacheCookie.SetBasicResponseCachingFields(context, CreateCacheDependency(dependentFilePathsToPopulate));
      if (context.Request.QueryString["r"] == null)
      {
        context.Response.Cache.SetCacheability(HttpCacheability.ServerAndPrivate);
        context.Response.Cache.SetExpires(DateTime.MaxValue);
        context.Response.ContentType = "text/css";
        context.Response.Write(str1);
      }
      else
      {
        // The map is filled only by the @resource pass above, so a key this stylesheet doesn't
        // reference, or one that isn't bytes, writes nothing.
        if (!(resourceReferenceMap.TryGetValue(context.Request.QueryString["r"]) is byte[] numArray))
          return;
        context.Response.Cache.SetCacheability(HttpCacheability.Public);
        context.Response.Cache.SetMaxAge(TimeSpan.MaxValue);
        context.Response.ContentType = numArray.GuessContentType();
        context.Response.BinaryWrite(numArray);
      }
    }

    /// <summary>
    /// Repeats every replacer until a full pass matches nothing, so definitions must not refer to
    /// themselves in a cycle: "$a: $b;" and "$b: red;" turn $a into $b in one pass and into red in
    /// the next.
    /// </summary>
    private string ReplaceUntilComplete(string value, params Tuple<Regex, Dictionary<string, string>>[] replacers)
    {
      var replacedAny = false;
      var str = value;
      do
      {
        replacedAny = false;
        foreach (var replacer in replacers)
          str = str.Replace(replacer.Item1, m =>
          {
            replacedAny = true;
            return replacer.Item2.TryGetValue(m.Groups[1].Value);
          });
      } while (replacedAny);
      return str;
    }

    private string ReadAndFixUrls(IList<string> dependentFilePathsToPopulate, string filePath)
    {
      // Recording each path here puts imported and inlined files into the cache dependency.
      dependentFilePathsToPopulate.Add(filePath);
      return File.ReadAllText(filePath).Replace(urlExpression, m =>
      {
        try
        {
          var trimmed = m.Groups[2].Value.Trim('\'', '"');
          // The URL is resolved against the directory of the file that contains it, not the
          // requested stylesheet.
          var mapPath = HttpRuntime.AppDomainAppPath.NormalizeAndDemandInParentPath(trimmed.MapPath(Path.GetDirectoryName(filePath)));
          // For @import, the processed text of the imported file replaces the rule, with its own
          // URLs fixed relative to it.
          if (m.Groups[1].Value != string.Empty)
            return ReadAndFixUrls(dependentFilePathsToPopulate, mapPath);
          // Files under 4000 bytes are embedded and watched; larger ones are only referenced.
          if (new FileInfo(mapPath).Length < 4000L)
          {
            dependentFilePathsToPopulate.Add(mapPath);
            var bytes = File.ReadAllBytes(mapPath);
            return GetBase64UrlDeclaration(bytes) + m.Groups[3].Value;
          }
          // With the app at C:\site\, the file C:\site\img\bg.png and virtual path /app, this
          // yields url(/app/img/bg.png).
          var str = mapPath.Substring(HttpRuntime.AppDomainAppPath.Length).Replace('\\', '/');
          return "url(" + HttpRuntime.AppDomainAppVirtualPath.EnsureEndsWithChar('/') + str + ")" + m.Groups[3].Value;
        }
        catch
        {
          // On any failure, such as a missing file, the original text stays.
          return m.Value;
        }
      });
    }

    /// <summary>
    /// The MIME type is guessed from the bytes themselves.
    /// </summary>
    private string GetBase64UrlDeclaration(byte[] bytes) => "url(data:" + bytes.GuessContentType() + ";base64," + Convert.ToBase64String(bytes) + ")";
  }
}
