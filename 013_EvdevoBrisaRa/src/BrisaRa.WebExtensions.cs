/*
 * Static extension helpers for ASP.NET Web Forms. They cover walking the control tree, turning
 * values into JavaScript literals and registering scripts, moving text between repeater items and
 * their data objects, Membership and Active Directory group queries, reading request parameters
 * and Basic credentials, and building tables and control trees fluently. Most helpers are
 * independent. The control-walking methods feed the repeater binding pair, and the ToClientString
 * overloads back the script-generation helpers.
 */
namespace Evdevo.BrisaRa
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.DirectoryServices.AccountManagement;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Web;
    using System.Web.Caching;
    using System.Web.Hosting;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;

    public static partial class WebExtensions
    {
        public static string GetClientReference(this Control control)
        {
            if (control == null)
                return "null";

            return "document.getElementById('" + control.ClientID + "')";
        }

        #region Control/Hierarchy

        /// <summary>
        /// The search starts at the parent, so the control itself never matches; it returns null
        /// when no ancestor is a T.
        /// </summary>
        public static T FindAncestor<T>(this Control control)
            where T : class
        {
            return control.FindAncestor(p => p is T) as T;
        }

        public static Control FindAncestor(this Control control, Predicate<Control> predicate)
        {
            control.AssertArgumentNonNull();
            predicate.AssertArgumentNonNull();

            for (var ancestor = control.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                if (predicate(ancestor))
                    return ancestor;
            }

            return null;
        }

        #endregion

        #region HTML

        /// <summary>
        /// HTML treats any presence of the disabled attribute as disabled, so enabling has to
        /// remove the attribute rather than set it to false.
        /// </summary>
        public static void SetEnabled(this HtmlControl control, bool enabled)
        {
            control.AssertArgumentNonNull();

            if (enabled)
                control.Attributes.Remove("disabled");
            else
                control.Attributes["disabled"] = "true";
        }

        #endregion

        #region Client

        /// <summary>
        /// obj has the static type object, so these casts route each boxed bool, int or double to
        /// its typed overload instead of back into this method. Any other value is turned into a
        /// quoted string through ToString, e.g. 3 becomes 3, true becomes true and a Guid becomes a
        /// quoted string.
        /// </summary>
        public static string ToClientString(this object obj)
        {
            if (obj == null)
                return "null";

            if (obj is bool)
                return ToClientString((bool?)(bool)obj);
            
            if (obj is int)
                return ToClientString((int?)(int)obj);
            
            if (obj is double)
                return ToClientString((double?)(double)obj);
            
            return ToClientString(obj.ToString());
        }

        public static string ToClientString(string text)
        {
            if (text == null)
                return "null";

            // Backslashes are escaped first; doing it later would double the backslashes added for
            // newlines and quotes. For example, it's becomes 'it\'s'. Double quotes stay as they
            // are because the result is wrapped in single quotes.
            text = text.Replace(@"\", @"\\");
            text = text.Replace("\n", @"\n");
            text = text.Replace("\r", @"\r");
            text = text.Replace("'", @"\'");
            return "'" + text + "'";
        }

        public static string ToClientString(bool? flag)
        {
            if (!flag.HasValue)
                return "null";

            return flag.Value ? "true" : "false";
        }

        public static string ToClientString(int? number)
        {
            if (!number.HasValue)
                return "null";

            // Invariant culture keeps a dot as the decimal separator whatever the server culture,
            // so 1.5 is never emitted as 1,5 in script.
            return number.Value.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToClientString(double? number)
        {
            if (!number.HasValue)
                return "null";

            return number.Value.ToString(CultureInfo.InvariantCulture);
        }

        #endregion

        #region ASP

        /// <summary>
        /// string.Format runs only when args are given, so braces in a raw script need no escaping.
        /// A semicolon is appended if the trimmed script lacks one, and then a newline, so
        /// "alert(1)" becomes "alert(1);" plus a newline and concatenates safely with other
        /// scripts.
        /// </summary>
        static string GetStartupScriptString(string scriptFormat, params string[] args)
        {
            scriptFormat.AssertArgumentNonNull();

            var script = args == null || args.Length == 0 ? scriptFormat : string.Format(scriptFormat, args);

            if (!script.Trim().EndsWith(";"))
                script += ";";

            script += Environment.NewLine;

            return script;
        }

        public static void RegisterPageStartupScript(Page page, string scriptFormat, params string[] args)
        {
            var script = GetStartupScriptString(scriptFormat, args);
            // Each call uses a fresh Guid as the key, so every call registers a separate script,
            // and repeating the same script is never deduplicated.
            page.AssertArgumentNonNull().ClientScript.RegisterStartupScript(typeof(ServerExtensions), Guid.NewGuid().ToString(), script, true);
        }

        public static void RegisterUpdatePanelStartupScript(Control controlInsideUpdatePanel, string scriptFormat, params string[] args)
        {
            var script = GetStartupScriptString(scriptFormat, args);
            // Registering through ScriptManager with a control inside an UpdatePanel lets the
            // script also be emitted on that panel's partial postbacks.
            ScriptManager.RegisterStartupScript(controlInsideUpdatePanel.AssertArgumentNonNull(), typeof(ServerExtensions), Guid.NewGuid().ToString(), script, true);
        }

        #endregion

        #region Control

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Incorrect warning")]
        public static IEnumerable<Control> GetAllControls(this Control topControl)
        {
            // Includes the top control and passes no predicate for whether to descend.
            return topControl.GetAllControls(true, null);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Incorrect warning")]
        public static IEnumerable<Control> GetAllControls(this Control topControl, bool includeSelf, Func<Control, bool> getDescendentsPredicate)
        {
            return topControl.GetDescendents(c => c.Controls.Cast2<Control>(), includeSelf, getDescendentsPredicate);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Incorrect warning")]
        public static IEnumerable<Control> GetAllControlsInNamingContainer(this Control topControl, bool includeSelf)
        {
            // The predicate is true for the top control and for every control that is not an
            // INamingContainer, which keeps the walk within topControl's own naming container.
            return topControl.GetAllControls(includeSelf, c => (c == topControl || !(c is INamingContainer)));
        }

        /// <summary>
        /// Sets each ID'd ITextControl in the item from the DataItem property path named by that
        /// control's ID. For example, a TextBox with ID Name receives DataItem.Name, converted
        /// through ToString.
        /// </summary>
        public static void BindTextControls(this RepeaterItem repeaterItem)
        {
            foreach (var textControl in repeaterItem.GetAllControlsInNamingContainer(false).Where(c => !string.IsNullOrEmpty(c.ID)).OfType<ITextControl>())
                textControl.Text = DataBinder.Eval(repeaterItem.DataItem, ((Control)textControl).ID).SafeNav(o => o.ToString());
        }

        /// <summary>
        /// Reverses BindTextControls: the item at index i is paired with element i of DataSource,
        /// so DataSource must be an IList in the same order as when the items were bound. Blank
        /// text stores null; other text is converted to the property's type, using the underlying
        /// type for Nullable properties. For example, " 42 " on an int? property named by the ID
        /// becomes 42, and "" becomes null.
        /// </summary>
        public static void SaveTextControls(this Repeater repeater)
        {
            foreach (var repeaterItemAndData in repeater.Items.OfType<RepeaterItem>().Select((ri, i) => Tuple.Create(ri, ((IList)repeater.DataSource)[i])))
            {
                foreach (var textControl in repeaterItemAndData.Item1.GetAllControlsInNamingContainer(false).Where(c => !string.IsNullOrEmpty(c.ID)).OfType<ITextControl>())
                {
                    var str = textControl.GetTrimmedOrNullText();

                    var propertyInfo = repeaterItemAndData.Item2.GetType().GetProperty(((Control)textControl).ID);
                    var value = str == null ? null : Convert.ChangeType(str, Nullable.GetUnderlyingType(propertyInfo.PropertyType) ?? propertyInfo.PropertyType);
                    propertyInfo.SetValue(repeaterItemAndData.Item2, value, null);
                }
            }
        }

        /// <summary>
        /// Returns null for null, empty or whitespace-only text, and trimmed text otherwise.
        /// </summary>
        public static string GetTrimmedOrNullText(this ITextControl control)
        {
            control.AssertArgumentNonNull();

            var text = control.Text;
            if (text == null)
                return null;

            text = text.Trim();
            if (text.Length == 0)
                return null;

            return text;
        }

        #endregion

        #region Results

        /// <summary>
        /// DynamicInvoke wraps any exception thrown inside proc in TargetInvocationException, so
        /// the catch shows the inner message in dark red and returns false. On success the label
        /// turns dark green and shows the message, or "Success" when none is given. Exceptions
        /// raised by the invocation itself, such as a wrong argument count, are not caught.
        /// </summary>
        public static bool ExecuteWithResult(Label resultLabel, string successMessage, Delegate proc, params object[] procArgs)
        {
            proc.AssertArgumentNonNull();
            resultLabel.AssertArgumentNonNull();

            try
            {
                proc.DynamicInvoke(procArgs);

                resultLabel.ForeColor = Color.DarkGreen;
                resultLabel.Text = successMessage ?? "Success";
                return true;
            }
            catch (TargetInvocationException ex)
            {
                resultLabel.ForeColor = Color.DarkRed;
                resultLabel.Text = ex.InnerException.Message;
                return false;
            }
        }

        #endregion

        #region JavaScript

        /// <summary>
        /// Adds the script element to Page.Header, which exists only when the page has a
        /// server-side head element.
        /// </summary>
        public static void AddFormlessScriptDeclaration(this Page page, string scriptUrl)
        {
            var scriptReference = new HtmlGenericControl("script");
            scriptReference.Attributes.Add("type", "text/javascript");
            scriptReference.Attributes.Add("src", scriptUrl);
            page.Header.Controls.Add(scriptReference);
        }

        public static void AddJavascriptObjectDeclaration(this Page page, string variableName, object variableValue)
        {
            var scriptElement = new HtmlGenericControl("script");
            scriptElement.Attributes.Add("type", "text/javascript");
            scriptElement.InnerHtml = GenerateJavascriptObjectDeclaration(variableName, variableValue);
            page.Header.Controls.Add(scriptElement);
        }

        /// <summary>
        /// The serialized JSON is inserted verbatim as the value, giving "name = {json};".
        /// </summary>
        public static string GenerateJavascriptObjectDeclaration(string variableName, object variableValue)
        {
            var clientStylesJson = JavaScriptSerializer.Instance.Serialize(variableValue);
            return GenerateJavascriptVariableDeclaration(variableName, clientStylesJson, true);
        }

        /// <summary>
        /// When isValueClientString is true, the value is taken as a ready JavaScript expression;
        /// otherwise it is escaped by ToClientString. For example, ("x", "a'b", false) gives x =
        /// 'a\'b'; with no var keyword.
        /// </summary>
        public static string GenerateJavascriptVariableDeclaration(string variableName, object variableValue, bool isValueClientString)
        {
            return string.Format("{0} = {1};", variableName, isValueClientString ? variableValue.ToString() : variableValue.ToClientString());
        }

        #endregion

        #region Security

        public static IEnumerable<MembershipUser> GetAllMembershipUsers(this MembershipProvider provider)
        {
            var total = 0;
            // Page 0 with size int.MaxValue fetches every user in one page; the total count is
            // discarded.
            return provider.GetAllUsers(0, int.MaxValue, out total).OfType<MembershipUser>();
        }

        public static MembershipUser GetUser(this MembershipProvider provider, string userName)
        {
            // Passing userIsOnline as false means the lookup does not update the user's
            // last-activity time.
            return provider.GetUser(userName, false);
        }

        public static bool DeleteUser(this MembershipProvider provider, string userName)
        {
            // True asks the provider to also delete the user's related data.
            return provider.DeleteUser(userName, true);
        }

        public static MembershipUser CreateUser(this MembershipProvider provider, string userName, string password)
        {
            MembershipCreateStatus memberShipCreateStatus;
            // Email, password question, answer and provider key are null, and the user is
            // approved. On failure the provider returns null, and its status is raised as
            // MembershipCreateUserException.
            var user = provider.CreateUser(userName, password, null, null, null, true, null, out memberShipCreateStatus);
            if (user == null)
                throw new MembershipCreateUserException(memberShipCreateStatus);

            return user;
        }

        #endregion

        #region HttpContext

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Incorrect warning")]
        public static void WriteContentHeaders(this HttpResponse response, string contentType, bool inlineOrAttachment, string outputFileName)
        {
            response.AssertArgumentNonNull();
            response.ContentType = contentType;

            // For example, ("application/pdf", false, "report.pdf") gives: attachment;
            // filename="report.pdf".
            var value = string.Format(@"{0}; filename=""{1}""",
                inlineOrAttachment ? "inline" : "attachment",
                outputFileName);

            response.AssertArgumentNonNull().AppendHeader("Content-Disposition", value);
        }

        /// <summary>
        /// Runs an in-process request for pageName with an empty query string; its response goes to
        /// a StringWriter that is then dropped.
        /// </summary>
        public static void KickStartHttpRuntime(string pageName)
        {
            var writer = new StringWriter();
            var request = new SimpleWorkerRequest(pageName, string.Empty, writer);

            HttpRuntime.ProcessRequest(request);
        }

        /// <summary>
        /// Sources are tried in order: header, query string, cookie, and the first non-null value
        /// wins. Because the possibilities are produced lazily, later sources are read only when
        /// earlier ones give null.
        /// </summary>
        public static string GetRequestParameter(this HttpContext context, bool isStandardHeader, params string[] nameParts)
        {
            return context.GetRequestParameterPossibilities(isStandardHeader, nameParts).Where(v => v != null).FirstOrDefault();
        }

        static IEnumerable<string> GetRequestParameterPossibilities(this HttpContext context, bool isStandardHeader, string[] nameParts)
        {
            // For example, parts {"User","Id"} read header X-User-Id (or User-Id when standard),
            // query __UserId and cookie UserId.
            yield return context.Request.Headers[(isStandardHeader ? string.Empty : "X-") + string.Join("-", nameParts)];
            yield return context.Request.QueryString["__" + string.Join(string.Empty, nameParts)];

            var cookie = context.Request.Cookies[string.Join(string.Empty, nameParts)];
            yield return cookie.SafeNav(c => c.Value);
        }

        public static NetworkCredential GetBasicAuthorizationCredentials(this HttpContext context)
        {
            // Standard header, so the name has no X- prefix; the query value __Authorization and
            // the cookie Authorization are also accepted.
            var authorizationHeaderValue = context.GetRequestParameter(true, new[] { "Authorization" });
            if (authorizationHeaderValue != null)
            {
                // Split() breaks on whitespace, and exactly two parts are required, with the
                // scheme matched case-sensitively as "Basic". Invalid Base64 in the second part
                // makes FromBase64String throw a FormatException, which is not caught here.
                var parts = authorizationHeaderValue.Split();
                if (parts[0] == "Basic" && parts.Length == 2)
                {
                    var bytes = Convert.FromBase64String(parts[1]);
                    var text = Encoding.UTF8.GetString(bytes);
                    return text.ParseCredentialsString(false);
                }
            }

            return null;
        }

        public static CacheDependency CreateAggregateCacheDependency(params CacheDependency[] dependencies)
        {
            // The aggregate changes when any one of the given dependencies changes.
            var aggregateCacheDependency = new AggregateCacheDependency();
            aggregateCacheDependency.Add(dependencies);
            return aggregateCacheDependency;
        }

        public static void WriteXmlComment(this HttpResponse response, string comment)
        {
            response.Write("<!--");
            response.Write(comment);
            response.Write("-->");
        }

        #endregion

        #region TableRow

        public static TableRow AddRow(this Table table)
        {
            return table.AddRow<TableRow>();
        }

        /// <summary>
        /// Creates the row, appends it to the table and returns it so it can be populated.
        /// </summary>
        public static T AddRow<T>(this Table table) where T : TableRow, new()
        {
            var row = new T();
            table.Rows.Add(row);

            return row;
        }

        public static TableCell AddCell(this TableRow row, object content)
        {
            return row.AddCell<TableCell>(content);
        }

        /// <summary>
        /// A string becomes the cell text, null leaves the cell empty, and any other value must be
        /// a Control or the cast throws InvalidCastException.
        /// </summary>
        public static T AddCell<T>(this TableRow row, object content) where T : TableCell, new()
        {
            var cell = new T();

            if (content is string)
                cell.Text = (string)content;
            else if (content != null)
                cell.Controls.Add((Control)content);
            
            row.Cells.Add(cell);

            return cell;
        }

        #endregion

        public static bool IsRootOfRequest(HttpContext context)
        {
            // True only when the request's handler is a Page.
            return (context.Handler is Page);
        }

        #region Control Building

        /// <summary>
        /// Add given children to given control's children.
        /// </summary>
        /// <param name="controls">Control to add children to.</param>
        /// <param name="children">Children to add to given control.</param>
        public static void AddRange(this ControlCollection controls, params Control[] children)
        {
            // AsEnumerable selects the IEnumerable overload instead of recursing into this params
            // overload.
            controls.AddRange(children.AsEnumerable<Control>());
        }

        /// <summary>
        /// Add given children to given control's children.
        /// </summary>
        /// <param name="controls">Control to add children to.</param>
        /// <param name="children">Children to add to given control.</param>
        public static void AddRange(this ControlCollection controls, IEnumerable<Control> children)
        {
            foreach (Control child in children)
                controls.Add(child);
        }

        /// <summary>
        /// Add given children to given control's children.
        /// </summary>
        /// <typeparam name="T">The specific type of control.</typeparam>
        /// <param name="control">Control to add children to.</param>
        /// <param name="children">Children to add to given control.</param>
        /// <returns>The given control.</returns>
        public static T BuildControls<T>(this T control, IEnumerable<Control> children) where T : Control
        {
            foreach (var c in children)
                control.Controls.Add(c);

            return control;
        }

        /// <summary>
        /// Add given children to given control's children.
        /// </summary>
        /// <typeparam name="T">The specific type of control.</typeparam>
        /// <param name="control">Control to add children to.</param>
        /// <param name="children">Children to add to given control.</param>
        /// <returns>The given control.</returns>
        public static T BuildControls<T>(this T control, params Control[] children) where T : Control
        {
            // AsEnumerable selects the IEnumerable overload instead of recursing into this one.
            return control.BuildControls(children.AsEnumerable<Control>());
        }

        /// <summary>
        /// Apply given proc to given control.
        /// </summary>
        /// <typeparam name="T">The specific type of control.</typeparam>
        /// <param name="control">Control to apply proc to.</param>
        /// <param name="initializeProc">Proc to apply to given control.</param>
        /// <returns>The given control.</returns>
        public static T BuildInitialize<T>(this T control, Proc<T> initializeProc) where T : Control
        {
            initializeProc(control);

            return control;
        }

        #endregion

        #region Security

        #region AccountManagement

        /// <summary>
        /// If MoveNext throws, enumeration ends silently; if reading Current throws, only that item
        /// is skipped. For example, with five items, a failure reading the third yields four items,
        /// while a MoveNext failure on the third yields two. The using block disposes the
        /// enumerator even when the caller stops early.
        /// </summary>
        public static IEnumerable<T> EnumerateIgnoringLazyException<T>(this IEnumerable<T> items)
        {
            using (var itemsEnumerator = items.GetEnumerator())
                while (true)
                {
                    try
                    {
                        if (!itemsEnumerator.MoveNext())
                            break;
                    }
                    catch
                    {
                        break;
                    }

                    // Reset on each pass so a failed read never yields the previous item.
                    T current = default(T);
                    var exceptionOccurred = false;
                    try
                    {
                        current = itemsEnumerator.Current;
                    }
                    catch
                    {
                        exceptionOccurred = true;
                    }

                    if (!exceptionOccurred)
                        yield return current;
                }
        }

        /// <summary>
        /// If GetAuthorizationGroups throws when called, it falls back to GetGroups, which lists
        /// only direct group memberships. Exceptions raised later, during enumeration, are absorbed
        /// by EnumerateIgnoringLazyException rather than by this catch.
        /// </summary>
        public static IEnumerable<Principal> GetAuthorizationGroupsWithFallback(this UserPrincipal userPrincipal)
        {
            try
            {
                return userPrincipal.GetAuthorizationGroups().EnumerateIgnoringLazyException();
            }
            catch
            {
                return userPrincipal.GetGroups().EnumerateIgnoringLazyException();
            }
        }

        #endregion

        #endregion
    }
}
