/*
 * Shared names and values for the web layer: directory names, parameter names that are standard on
 * web service calls, enum types exposed to script, the ClickOnce support header, and the data URI
 * size limit. That limit is 10000, the value StyleSheetHandler compares against as a literal.
 */
using System;

namespace Evdevo.BrisaRa
{
  public static class WebConstants
  {
    public const string ScriptsDirectoryName = "Scripts";
    public const string ServicesDirectoryName = "Services";
    public static readonly string[] StandardWebServiceParameterNames = {
      "onSuccess",
      "onFailure",
      "userContext",
      "userName",
      "password"
    };
    public static readonly Type[] WebScriptTypes = {
      typeof (ProcessType),
      typeof (SessionEventType),
      typeof (SessionType),
      typeof (SessionPermissions),
      typeof (ClientType),
      typeof (SessionAttributes),
      typeof (LoginReason),
      typeof (ExtensionRuntimeStatus)
    };
    public const string ClickOnceHeaderName = "X-ClickOnceSupport";
    public const int StyleSheetDataUriSizeThreshold = 10000;
  }
}
