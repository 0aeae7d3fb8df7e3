using System;
using System.IO;
using System.Linq;
using System.Web;

namespace Evdevo.BrisaRa
{
  /// <summary>
  /// Script.ashx: the client script of the web services and the enums the pages' scripts use.
  /// Each enum of WebConstants.WebScriptTypes becomes an object of its names and values; each web
  /// service (Service.ashx and the active extensions' services) becomes an object with one
  /// function per web method, taking the method's parameters followed by the standard ones
  /// (onSuccess, onFailure, userContext, userName, password) and posting the arguments as a JSON
  /// array.
  /// </summary>
  public class ScriptHandler : SingletonHandler
  {
    public const string ServiceVirtualPath = "~/Service.ashx";

    const string InvokeWebMethodFunctionName = "invokeWebMethod";

    /// <summary>
    /// onSuccess(result, userContext) on success; onFailure(error, userContext, status) with the
    /// service's { Type, Message, StackTrace } otherwise.
    /// </summary>
    const string InvokeWebMethodBody = @"var request = new XMLHttpRequest();
request.open('POST', url + '/' + methodName, true, userName, password);
request.setRequestHeader('Content-Type', 'application/json');
request.onreadystatechange = function () {
  if (request.readyState != 4) return;
  var result = request.responseText ? JSON.parse(request.responseText) : null;
  if (request.status == 200) { if (onSuccess) onSuccess(result, userContext); }
  else if (onFailure) onFailure(result, userContext, request.status);
};
request.send(JSON.stringify(args));
return request;";

    public override void ProcessRequest(HttpContext context)
    {
      context.Response.ContentType = "text/javascript";
      var writer = context.Response.Output;

      foreach (var type in WebConstants.WebScriptTypes)
        writer.WriteLine(WebExtensions.GenerateJavascriptObjectDeclaration(type.Name, Enum.GetNames(type).ToDictionary(n => n, n => Convert.ToInt64(Enum.Parse(type, n)))));

      writer.WriteLine(new JavaScriptFunctionDeclaration(InvokeWebMethodFunctionName, new[] {"url", "methodName", "args"}.Concat(WebConstants.StandardWebServiceParameterNames).ToArray(), InvokeWebMethodBody));

      foreach (var webServiceInfo in new[] {WebServiceBase.GetWebServiceInfo(ServiceVirtualPath, typeof(Service))}.Concat(ExtensionRuntime.GetActiveRuntimeObjects<WebServiceReference, WebServiceInfo>()))
      {
        var serviceName = Path.GetFileNameWithoutExtension(webServiceInfo.RelativeUrl);
        var url = HttpRuntime.AppDomainAppVirtualPath.EnsureEndsWithChar('/') + webServiceInfo.RelativeUrl;
        writer.WriteLine("{0} = {{}};", serviceName);

        foreach (var webMethod in webServiceInfo.WebMethodToParameterNamesList)
        {
          var body = string.Format(JavaScriptFormatter.Default, "return {0}({1:js}, {2:js}, [{3}], {4});", InvokeWebMethodFunctionName, url, webMethod.Key, webMethod.Value.Join(", "), WebConstants.StandardWebServiceParameterNames.Join(", "));
          writer.WriteLine("{0}.{1} = {2};", serviceName, webMethod.Key, new JavaScriptFunctionDeclaration(webMethod.Key, webMethod.Value.Concat(WebConstants.StandardWebServiceParameterNames).ToArray(), body));
        }
      }
    }
  }
}
