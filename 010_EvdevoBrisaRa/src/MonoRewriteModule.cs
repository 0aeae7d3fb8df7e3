/*
 * Rewrites incoming request paths using the application's urlMappings configuration section. The
 * static constructor reads the section once into a case-insensitive map of absolute virtual paths.
 * Each BeginRequest then looks up the path part of the raw URL and, on a match, rewrites to the
 * mapped path while keeping the query text.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Web.Configuration;

namespace Evdevo.BrisaRa
{
  public class MonoRewriteModule : IHttpModule
  {
    public void Dispose()
    {
    }

    static MonoRewriteModule()
    {
      urlMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

      var urlMappingsSection = WebConfigurationManager.GetSection<System.Web.Configuration.UrlMappingsSection>();

      foreach (System.Web.Configuration.UrlMapping mapping in urlMappingsSection.UrlMappings)
      {
        // Paths written with ~/ are made absolute so they can match RawUrl; if a later mapping has
        // the same Url, it replaces the earlier one.
        string origUrl = VirtualPathUtility.ToAbsolute(mapping.Url);
        string mappedUrl = VirtualPathUtility.ToAbsolute(mapping.MappedUrl);

        urlMappings[origUrl] = mappedUrl;
      }
    }

    public void Init(HttpApplication app)
    {
      app.BeginRequest += (sender, e) =>
        {
          // Only the text before the first '?' is matched, e.g. "/Old.aspx?a=1" looks up
          // "/Old.aspx" and is rewritten to its target plus "?a=1".
          string[] leftRightParts = app.Context.Request.RawUrl.Split(new[] { '?' });
          string left = leftRightParts[0];
          string right = leftRightParts.Length > 1 ? leftRightParts[1] : "";

          if (urlMappings.ContainsKey(left))
            app.Context.RewritePath(urlMappings[left] + "?" + right);
        };
    }

    private static Dictionary<string, string> urlMappings;
  }
}
