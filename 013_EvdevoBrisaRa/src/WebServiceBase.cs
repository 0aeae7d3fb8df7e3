/*
 * Exposes a handler's public instance methods as JSON web methods. The constructor indexes them by
 * name, and BeginProcessRequest picks one from the path segment after the handler. It then checks
 * the method's demanded permissions, reads arguments from further URL segments or a JSON array in
 * the body, converts them to the parameter types and starts a result object. EndProcessRequest
 * adds CORS headers and writes the return value or error as JSON or JSONP. Request errors and
 * OPTIONS preflights come back as already completed results, so they take the same End path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Compilation;
using System.Web.Script.Serialization;
using Evdevo.BrisaRa;

namespace Evdevo.BrisaRa {
  [RequiresAuthentication]
  public class WebServiceBase : SingletonHandler, IHttpAsyncHandler {
    /// <summary>
    /// Public instance methods declared on the concrete service type are keyed by MethodName with
    /// the default case-sensitive comparer; two methods that reduce to one name, such as overloads
    /// or Foo beside BeginFoo, make ToDictionary throw while the service is constructed.
    /// </summary>
    public WebServiceBase() { methodMap = GetWebMethods(GetType()).ToDictionary((wm => wm.MethodName)); }

    public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback callback, Object state) {
      // A CORS preflight gets a completed result with no method lookup, argument parsing or
      // permission check.
      if (context.Request.HttpMethod == "OPTIONS")
        return new OptionsAsyncResult(callback, state, context);

      try {
        // PathInfo starts with a slash, so segment 0 is empty: "/Add/2/3" splits into "", "Add",
        // "2", "3", making pips[1] the method name and the rest its arguments, while an empty
        // PathInfo gives a single segment and fails here.
        var pips = context.Request.PathInfo.Split('/');
        if (pips.Length < 2)
          throw new ArgumentException("Must specify web method");

        // Names match case-sensitively, so "/add" does not reach a method named Add.
        var webMethod = methodMap.TryGetValue(pips[1]);
        if (webMethod == null)
          throw new ArgumentException(String.Format("Web method '{0}' does not exist", pips[1]));

        // A permission the user lacks ends the call with a SecurityException, which answers 401.
        foreach (var permissionName in webMethod.DemandedPermissionNames)
          Permissions.AssertPermission(permissionName, true);

        IEnumerable<object> deserializedValues = null;

        try {
          // URL arguments are passed on as decoded strings, one per segment, for ConvertToType to
          // turn into each parameter type; without such segments the whole body is read instead.
          if (pips.Length > 2)
            deserializedValues = pips.Skip(2).Select(pip => HttpUtility.UrlDecode(pip)).ToArray();
          else {
            var sr = new StreamReader(context.Request.InputStream);
            var value = sr.ReadToEnd();
            // An empty body means no arguments; otherwise the body must deserialize to an object[]
            // whose elements are the arguments in order, and a parse or cast failure is caught
            // below.
            deserializedValues = string.IsNullOrEmpty(value) ? new object[0] : (object[])Singleton<ServerToolkit>.Instance.DeserializeToIntermediateObjects(JavaScriptSerializer.Instance, value);
          }
        }
        catch {
          // The parse exception is not kept as an inner exception, so the response describes only
          // this ArgumentException.
          throw new ArgumentException("Invalid argument syntax");
        }

        try {
          // Each value goes through JavaScriptSerializer.ConvertToType<T> for the parameter at the
          // same position, so argument i fills parameter i.
          var parameters = webMethod.ParameterConvertMethods.SelectCombine(deserializedValues, (cm, da) => cm.Invoke(JavaScriptSerializer.Instance, new object[] {da})).ToArray();

          return webMethod.CreateAsyncResult(this, context, parameters, callback, state);
        }
        catch {
          // This catch also covers CreateAsyncResult, so any exception leaving it is reported with
          // the conversion message.
          throw new ArgumentException("Unable to convert arguments to corresponding parameter types");
        }
      }
      catch (Exception exception) {
        // Any exception from the try block, a failed permission check included, becomes a
        // completed result carrying it instead of escaping to ASP.NET.
        return new RequestErrorAsyncResult(callback, state, context, exception);
      }
    }

    /// <summary>
    /// DeclaredOnly leaves out inherited methods, such as those of WebServiceBase itself, while
    /// property accessors like get_X are public methods and are included; TryCreate's nulls for End
    /// halves of async pairs are filtered out.
    /// </summary>
    static IEnumerable<WebMethodBase> GetWebMethods(Type type) { return type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly).Select(mi => WebMethodBase.TryCreate(mi)).Where(o => o != null); }

    /// <summary>
    /// For async methods the callback and state parameters are already left out of the names.
    /// </summary>
    public static Dictionary<String, string[]> GetWebMethodParameterMap(Type type) { return GetWebMethods(type).ToDictionary((wm => wm.MethodName), (wm => wm.ParameterNames)); }

    /// <summary>
    /// The service compiled from the .ashx at the virtual path, with its URL relative to the
    /// application and its web methods' parameter names.
    /// </summary>
    public static WebServiceInfo GetWebServiceInfo(string virtualPath) { return GetWebServiceInfo(virtualPath, BuildManager.GetCompiledType(virtualPath)); }

    /// <summary>
    /// The same for a service whose type is given: an .ashx naming a type of the program itself is
    /// registered in web.config, as the build manager looks types up only in the bin folder's
    /// libraries.
    /// </summary>
    public static WebServiceInfo GetWebServiceInfo(string virtualPath, Type type) { return new WebServiceInfo(VirtualPathUtility.ToAppRelative(virtualPath).TrimStart('~', '/'), GetWebMethods(type).Select(wm => Extensions.CreateKeyValuePair(wm.MethodName, (IList<string>)wm.ParameterNames)).ToList()); }

    public void EndProcessRequest(IAsyncResult result) {
      // Every result BeginProcessRequest returns derives from WebAsyncResult, so the assertion
      // rejects only a result from elsewhere.
      var wareResult = (result as WebAsyncResult).AssertNonNull();

      var requestOrigin = wareResult.Context.Request.Headers["Origin"];
      // The service's own [AccessControlOriginFilter] comes before the configured one.
      var accessControlOriginFilter = GetType().GetCustomAttributes(typeof(AccessControlOriginFilterAttribute), true).Cast<AccessControlOriginFilterAttribute>().Select(a => a.Filter).FirstOrDefault() ?? AppSettingsCache.AccessControlOriginFilter;
      // The origin is echoed, with credentials allowed, only when it and the filter are both set
      // and the filter regex matches it.
      if (!string.IsNullOrEmpty(requestOrigin) && !string.IsNullOrEmpty(accessControlOriginFilter) && Regex.IsMatch(requestOrigin, accessControlOriginFilter)) {
        // IsMatch finds the pattern anywhere in the origin, so only a filter with its own ^ and $
        // anchors constrains the whole value.
        wareResult.Context.Response.AppendHeader("Access-Control-Allow-Origin", requestOrigin);
        wareResult.Context.Response.AppendHeader("Access-Control-Allow-Credentials", "true");
      }

      var optionsResult = wareResult as OptionsAsyncResult;
      if (optionsResult != null) {
        // A preflight answer echoes the headers and method the browser asked for and writes no
        // body.
        var requestHeaders = wareResult.Context.Request.Headers["Access-Control-Request-Headers"];
        if (!string.IsNullOrEmpty(requestHeaders))
          wareResult.Context.Response.AppendHeader("Access-Control-Allow-Headers", requestHeaders);
        var requestMethod = wareResult.Context.Request.Headers["Access-Control-Request-Method"];
        if (!string.IsNullOrEmpty(requestMethod))
          wareResult.Context.Response.AppendHeader("Access-Control-Allow-Methods", requestMethod);
      }
      else {
        object value = null;
        // Exceptions from End, a web method's own included, are turned into an error object so the
        // response is still JSON.
        try { value = wareResult.End(); }
        catch (Exception exception) {
          // What the web method threw comes wrapped by the reflection call.
          if (exception is TargetInvocationException && exception.InnerException != null)
            exception = exception.InnerException;
          // Any exception other than SecurityException answers 500.
          wareResult.Context.Response.StatusCode = exception is SecurityException ? 401 : 500;
          // The full exception text, stack trace included, is sent only when debugging is enabled;
          // otherwise StackTrace serializes as null.
          value = new { Type = exception.GetType().GetName(), Message = exception.Message, StackTrace = wareResult.Context.IsDebuggingEnabled ? exception.ToString() : null };
        }

        wareResult.Context.Response.Cache.SetCacheability(HttpCacheability.NoCache);

        var jsonpMethod = wareResult.Context.Request.QueryString["callback"];
        // The callback must be a dotted JavaScript identifier path such as cb or
        // app.handlers.done; anything else, like alert(1), is dropped and the response falls back
        // to plain JSON.
        if (!string.IsNullOrEmpty(jsonpMethod) && !Regex.IsMatch(jsonpMethod, @"^[A-Za-z_$][\w$]*(\.[A-Za-z_$][\w$]*)*$"))
          jsonpMethod = null;

        var valueString = JavaScriptSerializer.Instance.Serialize(value);
        if (string.IsNullOrEmpty(jsonpMethod)) {
          wareResult.Context.Response.ContentType = "application/json";
          wareResult.Context.Response.Output.Write(valueString);
        }
        else {
          wareResult.Context.Response.ContentType = "text/javascript";
          // With callback=cb the body becomes cb({...}); so the script calls that function with
          // the serialized value.
          wareResult.Context.Response.Output.Write("{0}({1});", jsonpMethod, valueString);
        }
      }
    }


    /// <summary>
    /// For an IHttpAsyncHandler ASP.NET calls BeginProcessRequest and EndProcessRequest, so the
    /// synchronous entry point is refused.
    /// </summary>
    public override void ProcessRequest(HttpContext context) { throw new NotSupportedException(); }

    /// <summary>
    /// Filled once in the constructor and only read afterwards.
    /// </summary>
    readonly Dictionary<string, WebMethodBase> methodMap;

    #region Nested Types

    /// <summary>
    /// One web method: its name, demanded permissions, parameter names and converters, and how to
    /// start a result for a call.
    /// </summary>
    abstract class WebMethodBase {
      /// <summary>
      /// End methods of the shape IsAsyncEnd checks are dropped whether or not a Begin partner
      /// exists; any method that is neither Begin nor End shaped is synchronous.
      /// </summary>
      public static WebMethodBase TryCreate(MethodInfo methodInfo) {
        if (AsyncWebMethod.IsAsyncBegin(methodInfo))
          return new AsyncWebMethod(methodInfo);

        return AsyncWebMethod.IsAsyncEnd(methodInfo) ? null : new SyncWebMethod(methodInfo);
      }

      public string MethodName { get; protected set; }

      /// <summary>
      /// The [DemandPermission] names on the method and on its service class.
      /// </summary>
      public string[] DemandedPermissionNames { get; protected set; }

      /// <summary>
      /// Class attributes, inherited ones included, come before the method's own; duplicates are
      /// kept, so a name demanded twice is checked twice.
      /// </summary>
      protected static string[] GetDemandedPermissionNames(MethodInfo methodInfo) { return methodInfo.DeclaringType.GetCustomAttributes(typeof(DemandPermissionAttribute), true).Concat(methodInfo.GetCustomAttributes(typeof(DemandPermissionAttribute), true)).Cast<DemandPermissionAttribute>().Select(a => a.PermissionName).ToArray(); }

      public abstract WebAsyncResult CreateAsyncResult(WebServiceBase webService, HttpContext context, object[] parameters, AsyncCallback callback, object state);

      public string[] ParameterNames { get; private set; }
      public MethodInfo[] ParameterConvertMethods { get; private set; }

      /// <summary>
      /// Names and converters follow parameter order, the order arguments must take in the URL or
      /// JSON array; ConvertToType(object) is found by reflection and made generic per parameter
      /// type.
      /// </summary>
      protected void InitializeParameters(IEnumerable<ParameterInfo> parameters) {
        var serializerConvertToTypeMethod = typeof(JavaScriptSerializer).GetMethod("ConvertToType", new[] {typeof(object)}).AssertNonNull();

        ParameterNames = parameters.Select(p => p.Name).ToArray();
        ParameterConvertMethods = parameters.Select(pi => serializerConvertToTypeMethod.MakeGenericMethod(pi.ParameterType)).ToArray();
      }
    }

    /// <summary>
    /// Base for every request result, holding the HttpContext that EndProcessRequest writes the
    /// response to.
    /// </summary>
    class WebAsyncResult : AsyncResult<object> {
      public WebAsyncResult(AsyncCallback originalCallback, object originalState, HttpContext context) : base(originalCallback, originalState) { Context = context.AssertArgumentNonNull(); }

      public HttpContext Context { get; private set; }
    }

    class RequestErrorAsyncResult : WebAsyncResult {
      public RequestErrorAsyncResult(AsyncCallback originalCallback, object originalState, HttpContext context, Exception exception) : base(originalCallback, originalState, context) {
        // The exception is stored and the result completed inside the constructor, so
        // BeginProcessRequest hands ASP.NET a finished result.
        Exception = exception;
        Complete(true);
      }
    }

    class OptionsAsyncResult : WebAsyncResult {
      /// <summary>
      /// Completes at once; EndProcessRequest recognises this type and writes only CORS headers.
      /// </summary>
      public OptionsAsyncResult(AsyncCallback originalCallback, object originalState, HttpContext context) : base(originalCallback, originalState, context) { Complete(true); }
    }

    class AsyncWebMethod : WebMethodBase {
      /// <summary>
      /// For BeginSearch(string q, int max, AsyncCallback cb, object state) the web method is named
      /// Search, pairs with EndSearch and takes q and max, the last two parameters being dropped.
      /// </summary>
      public AsyncWebMethod(MethodInfo methodInfo) {
        BeginMethodInfo = methodInfo.AssertArgumentNonNull();
        MethodName = methodInfo.Name.Substring("Begin".Length);
        DemandedPermissionNames = GetDemandedPermissionNames(methodInfo);
        // A Begin method without a public EndX partner fails this assertion while the service is
        // constructed.
        EndMethodInfo = methodInfo.DeclaringType.GetMethod("End" + MethodName).AssertNonNull();

        var mainParameters = methodInfo.GetParameters().Reverse().Skip(2).Reverse();
        InitializeParameters(mainParameters);
      }

      public static bool IsAsyncBegin(MethodInfo methodInfo) {
        var parameterInfos = methodInfo.AssertArgumentNonNull().GetParameters();
        // A Begin-named method with any other signature is treated as synchronous by TryCreate.
        return methodInfo.Name.StartsWith("Begin") && parameterInfos.Length >= 2 && parameterInfos[parameterInfos.Length - 1].ParameterType == typeof(object) && parameterInfos[parameterInfos.Length - 2].ParameterType == typeof(AsyncCallback);
      }

      public static bool IsAsyncEnd(MethodInfo methodInfo) {
        var parameterInfos = methodInfo.AssertArgumentNonNull().GetParameters();
        return methodInfo.Name.StartsWith("End") && parameterInfos.Length == 1 && parameterInfos[0].ParameterType == typeof(IAsyncResult);
      }

      public MethodInfo BeginMethodInfo { get; private set; }
      public MethodInfo EndMethodInfo { get; private set; }

      public override WebAsyncResult CreateAsyncResult(WebServiceBase webService, HttpContext context, object[] parameters, AsyncCallback callback, object state) { return new AsyncAsyncResult(callback, state, webService, context, this, parameters); }

      class AsyncAsyncResult : WebAsyncResult {
        public AsyncAsyncResult(AsyncCallback originalCallback, object originalState, WebServiceBase webService, HttpContext context, AsyncWebMethod owner, object[] parameters) : base(originalCallback, originalState, context) {
          owner.AssertArgumentNonNull();

          // BeginX gets the converted arguments plus the completion callback and a null state, and
          // EndX gets the IAsyncResult passed to the second delegate.
          ExecuteAsync(callback => (IAsyncResult)owner.BeginMethodInfo.Invoke(webService, parameters.AssertArgumentNonNull().Concat(new object[] {callback, null}).ToArray()), result => owner.EndMethodInfo.Invoke(webService, new object[] {result}));
        }
      }
    }

    class SyncWebMethod : WebMethodBase {
      public SyncWebMethod(MethodInfo methodInfo) {
        MainMethodInfo = methodInfo.AssertArgumentNonNull();
        MethodName = methodInfo.Name;
        DemandedPermissionNames = GetDemandedPermissionNames(methodInfo);

        var parameterInfos = methodInfo.GetParameters();
        InitializeParameters(parameterInfos);
      }

      public MethodInfo MainMethodInfo { get; private set; }

      public override WebAsyncResult CreateAsyncResult(WebServiceBase webService, HttpContext context, object[] parameters, AsyncCallback callback, object state) { return new SyncAsyncResult(callback, state, webService, context, this, parameters); }

      class SyncAsyncResult : WebAsyncResult {
        public SyncAsyncResult(AsyncCallback originalCallback, object originalState, WebServiceBase webService, HttpContext context, SyncWebMethod owner, object[] parameters) : base(originalCallback, originalState, context) {
          owner.AssertArgumentNonNull();

          ExecuteSync(() => owner.MainMethodInfo.Invoke(webService, parameters));
        }
      }
    }

    #endregion
  }
}
