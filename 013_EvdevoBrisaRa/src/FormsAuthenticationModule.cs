/*
 * Handles forms authentication as an HTTP module that reads the encrypted ticket cookie on each
 * request, rejects tickets that break the idle-gap or factor-count policy, and otherwise falls
 * back to Basic credentials plus an optional one-time password. Each ticket carries a JSON
 * user-data object holding the factor count ("fc"), display name ("dn") and longest reissue gap in
 * seconds ("ri"); the CreateTicket overloads write it and the policy checks read it back. On a 401
 * at the end of the request the module either redirects to the login page with a reason code,
 * overrides the status from a request parameter, or sends a Basic challenge. Policy limits come
 * from appSettings and are read at each check.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Net;
using System.Security.Principal;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;
namespace Evdevo.BrisaRa
{
	public class FormsAuthenticationModule : IHttpModule
	{
		public static readonly TimeSpan TicketAbsoluteTimeout;
		public static readonly string LoginUrl;
		/// <summary>
		/// Reads the forms section of configuration once; TicketAbsoluteTimeout fixes a new
		/// ticket's expiration and LoginUrl is the redirect target.
		/// </summary>
		static FormsAuthenticationModule()
		{
			AuthenticationSection section = WebConfigurationManager.GetSection<AuthenticationSection>();
			FormsAuthenticationModule.TicketAbsoluteTimeout = section.Forms.Timeout;
			FormsAuthenticationModule.LoginUrl = section.Forms.LoginUrl;
		}
		/// <summary>
		/// Ticket for a freshly authenticated user: expiration is issue time plus the configured
		/// timeout, the factor count is 2 when the password question calls for a one-time password
		/// and 1 otherwise, and the reissue gap starts at zero.
		/// </summary>
		public static FormsAuthenticationTicket CreateTicket(MembershipUser user)
		{
			DateTime utcNow = DateTime.UtcNow;
			IDisplayNameUser displayNameUser = user as IDisplayNameUser;
			return FormsAuthenticationModule.CreateTicket(user.UserName, utcNow, utcNow + FormsAuthenticationModule.TicketAbsoluteTimeout, FormsAuthenticationModule.GetConfigurationUsePersistentTicketCookie(), OneTimePasswordAuthenticationProvider.RequiresOneTimePassword(user.PasswordQuestion) ? 2 : 1, (displayNameUser == null) ? null : displayNameUser.UserDisplayName, TimeSpan.Zero);
		}
		/// <summary>
		/// Reissuing keeps the old name, expiration and persistence, so the absolute timeout never
		/// extends, but resets the issue date to now; the gap since the old issue date is folded
		/// into "ri" so the longest idle gap survives across reissues. Missing or unreadable user
		/// data gives a factor count of 0 and no display name.
		/// </summary>
		public static FormsAuthenticationTicket CreateTicket(FormsAuthenticationTicket oldTicket)
		{
			DateTime utcNow = DateTime.UtcNow;
			IDictionary<string, object> dictionary = FormsAuthenticationModule.TryGetUserDataDictionary(oldTicket);
			TimeSpan longestReissueInterval = FormsAuthenticationModule.GetLongestReissueInterval(utcNow, oldTicket.IssueDate, dictionary);
			int? authenticationFactorCount = ((dictionary == null) ? null : dictionary.TryGetValue("fc")).AsNullable<int>();
			string userDisplayName = ((dictionary == null) ? null : dictionary.TryGetValue("dn")) as string;
			return FormsAuthenticationModule.CreateTicket(oldTicket.Name, utcNow, oldTicket.Expiration, oldTicket.IsPersistent, authenticationFactorCount.GetValueOrDefault(), userDisplayName, longestReissueInterval);
		}
		public static FormsAuthenticationTicket CreateTicket(string userName, DateTime issueTime, DateTime expirationTime, bool isPersistent, int authenticationFactorCount, string userDisplayName, TimeSpan longestReissueInterval)
		{
			// Seconds are truncated to int, so a gap of 90.7 s is stored as 90.
			var values = new
			{
				fc = authenticationFactorCount,
				dn = userDisplayName,
				ri = (int)longestReissueInterval.TotalSeconds
			};
			return new FormsAuthenticationTicket(0, userName, issueTime, expirationTime, isPersistent, JavaScriptSerializer.Instance.Serialize(values));
		}
		/// <summary>
		/// Reissues the ticket found in the request cookie and appends the re-encrypted cookie to
		/// the response; returns quietly when no ticket can be read.
		/// </summary>
		public static void TryReissueTicket(HttpContext context)
		{
			FormsAuthenticationTicket formsAuthenticationTicket = FormsAuthenticationModule.TryGetTicket(context);
			if (formsAuthenticationTicket == null)
			{
				return;
			}
			FormsAuthenticationTicket ticket = FormsAuthenticationModule.CreateTicket(formsAuthenticationTicket);
			if (ticket == null)
			{
				return;
			}
			HttpCookie cookie = FormsAuthenticationModule.CreateCookie(ticket);
			if (cookie == null)
			{
				return;
			}
			context.Response.AppendCookie(cookie);
		}
		public static FormsAuthenticationTicket TryGetTicket(HttpContext context)
		{
			FormsAuthenticationTicket result;
			// Any failure to read or decrypt the cookie value is swallowed and treated as no
			// ticket.
			try
			{
				HttpCookie httpCookie = context.Request.Cookies[FormsAuthentication.FormsCookieName];
				if (httpCookie == null)
				{
					result = null;
				}
				else
				{
					result = FormsAuthentication.Decrypt(httpCookie.Value);
				}
			}
			catch
			{
				result = null;
			}
			return result;
		}
		public static HttpCookie CreateCookie(FormsAuthenticationTicket ticket)
		{
			// HttpOnly keeps page scripts from reading the cookie. A non-persistent ticket gets
			// the default DateTime as Expires, which ASP.NET sends as a session cookie that the
			// browser drops on close.
			return new HttpCookie(FormsAuthentication.FormsCookieName, FormsAuthentication.Encrypt(ticket))
			{
				HttpOnly = true,
				Path = (string.IsNullOrEmpty(ticket.CookiePath) ? FormsAuthentication.FormsCookiePath : ticket.CookiePath),
				Expires = (ticket.IsPersistent ? ticket.Expiration : new DateTime())
			};
		}
		public static string GetUserName(IPrincipal principal)
		{
			FormsIdentity formsIdentity = FormsAuthenticationModule.GetFormsIdentity(principal);
			return (formsIdentity == null) ? null : formsIdentity.Name;
		}
		/// <summary>
		/// Prefers the "dn" display name stored in a forms ticket; an empty or missing one falls
		/// back to the identity name, and a null principal gives null.
		/// </summary>
		public static string GetUserDisplayNameWithFallback(IPrincipal principal)
		{
			FormsIdentity formsIdentity = FormsAuthenticationModule.GetFormsIdentity(principal);
			string text = ((formsIdentity == null) ? null : FormsAuthenticationModule.TryGetUserDataValue(formsIdentity.Ticket, "dn")) as string;
			if (!string.IsNullOrEmpty(text))
			{
				return text;
			}
			IIdentity identity = (principal == null) ? null : principal.Identity;
			return (identity == null) ? null : identity.Name;
		}
		private static FormsIdentity GetFormsIdentity(IPrincipal principal)
		{
			return ((principal != null) ? principal.Identity : null) as FormsIdentity;
		}
		private static IDictionary<string, object> TryGetUserDataDictionary(FormsAuthenticationTicket ticket)
		{
			IDictionary<string, object> result;
			try
			{
				object obj = (ticket == null) ? null : JavaScriptSerializer.Instance.DeserializeObject(ticket.UserData);
				result = (obj as IDictionary<string, object>);
			}
			catch
			{
				result = null;
			}
			return result;
		}
		private static object TryGetUserDataValue(FormsAuthenticationTicket ticket, string key)
		{
			IDictionary<string, object> dictionary = FormsAuthenticationModule.TryGetUserDataDictionary(ticket);
			return (dictionary == null) ? null : dictionary.TryGetValue(key);
		}
		private static TimeSpan GetLongestReissueInterval(DateTime utcNow, DateTime ticketIssueDate, IDictionary<string, object> ticketUserDataDictionary)
		{
			int? valueOrDefault = (ticketUserDataDictionary == null) ? null : ticketUserDataDictionary.TryGetValue("ri").AsNullable<int>();
			// Larger of the stored longest gap and the time since this ticket was issued. Example:
			// an "ri" of 300 on a ticket issued 600 s ago gives 600 s; if it was issued 100 s ago,
			// the result stays 300 s.
			return ServerExtensions.Max(TimeSpan.FromSeconds((double)valueOrDefault.GetValueOrDefault()), utcNow - ticketIssueDate.ToUniversalTime());
		}
		private static int GetAuthenticationFactorCount(IDictionary<string, object> ticketUserDataDictionary)
		{
			int? valueOrDefault = (ticketUserDataDictionary == null) ? null : ticketUserDataDictionary.TryGetValue("fc").AsNullable<int>();
			return valueOrDefault.GetValueOrDefault();
		}
		public static TimeSpan GetConfigurationMaxLongestTicketReissueInterval()
		{
			return TimeSpan.FromSeconds((double)Extensions.TryParseInt64(ConfigurationManager.AppSettings["MaxLongestTicketReissueIntervalSeconds"]));
		}
		public static TimeSpan GetConfigurationTicketReissueIntervalSeconds()
		{
			return TimeSpan.FromSeconds((double)Extensions.TryParseInt64(ConfigurationManager.AppSettings["TicketReissueIntervalSeconds"]));
		}
		public static int GetConfigurationMinAuthenticationFactorCount()
		{
			return (int)Extensions.TryParseInt64(ConfigurationManager.AppSettings["MinAuthenticationFactorCount"]);
		}
		public static bool GetConfigurationUsePersistentTicketCookie()
		{
			return Extensions.TryParseBool(ConfigurationManager.AppSettings["UsePersistentTicketCookie"]);
		}
		/// <summary>
		/// Checks run in order and the first failure wins: expired, then a longest idle gap over
		/// the configured maximum, then too few factors. A configured value of zero turns off the
		/// matching check. The user data is parsed lazily, at most once, and only if a check needs
		/// it.
		/// </summary>
		private static LoginReason GetLoginReason(FormsAuthenticationTicket ticket)
		{
			if (ticket.Expired)
			{
				return LoginReason.Expired;
			}
			Lazy<IDictionary<string, object>> ticketUserDataDictionary = Lazy.Create<IDictionary<string, object>>(() => FormsAuthenticationModule.TryGetUserDataDictionary(ticket));
			TimeSpan configurationMaxLongestTicketReissueInterval = FormsAuthenticationModule.GetConfigurationMaxLongestTicketReissueInterval();
			if (configurationMaxLongestTicketReissueInterval != TimeSpan.Zero && FormsAuthenticationModule.GetLongestReissueInterval(DateTime.UtcNow, ticket.IssueDate, ticketUserDataDictionary.Value) > configurationMaxLongestTicketReissueInterval)
			{
				return LoginReason.LongestIdleIntervalTooLong;
			}
			int configurationMinAuthenticationFactorCount = FormsAuthenticationModule.GetConfigurationMinAuthenticationFactorCount();
			if (configurationMinAuthenticationFactorCount != 0 && FormsAuthenticationModule.GetAuthenticationFactorCount(ticketUserDataDictionary.Value) < configurationMinAuthenticationFactorCount)
			{
				return LoginReason.AuthenticationFactorCountTooFew;
			}
			return LoginReason.None;
		}
		public void Dispose()
		{
		}
		public void Init(HttpApplication application)
		{
			// Outside Forms authentication mode no handlers are hooked, so the module does
			// nothing.
			if (WebConfigurationManager.AuthenticationMode != AuthenticationMode.Forms)
			{
				return;
			}
			FormsAuthentication.Initialize();
			application.AuthenticateRequest += new EventHandler(this.OnAuthenticateRequest);
			application.PostMapRequestHandler += new EventHandler(RequiresAuthenticationAttribute.OnPostMapRequestHandler);
			application.EndRequest += new EventHandler(this.OnEndRequest);
		}
		private void OnAuthenticateRequest(object sender, EventArgs e)
		{
			HttpContext context = ((HttpApplication)sender).Context;
			FormsAuthenticationTicket formsAuthenticationTicket = FormsAuthenticationModule.TryGetTicket(context);
			FormsAuthenticationTicket formsAuthenticationTicket2 = formsAuthenticationTicket;
			if (formsAuthenticationTicket2 != null)
			{
				// A policy failure drops the ticket and stores the reason in Items, where
				// OnEndRequest picks it up for the login redirect.
				LoginReason loginReason = FormsAuthenticationModule.GetLoginReason(formsAuthenticationTicket2);
				if (loginReason != LoginReason.None)
				{
					context.Items["LoginReason"] = loginReason;
					formsAuthenticationTicket2 = null;
				}
			}
			// With no usable ticket, Basic credentials from the request are tried and must pass
			// the membership provider's check.
			if (formsAuthenticationTicket2 == null)
			{
				NetworkCredential basicAuthorizationCredentials = WebExtensions.GetBasicAuthorizationCredentials(context);
				if (basicAuthorizationCredentials != null && Membership.ValidateUser(basicAuthorizationCredentials.UserName, basicAuthorizationCredentials.Password))
				{
					MembershipUser membershipUser = Membership.GetUser(basicAuthorizationCredentials.UserName, false);
					bool flag = membershipUser != null;
					// Users whose password question calls for a one-time password must also supply
					// a code, from the X-One-Time-Password header or else the OneTimePassword
					// cookie; any exception during parsing or validation counts as a failure.
					if (flag && OneTimePasswordAuthenticationProvider.RequiresOneTimePassword(membershipUser.PasswordQuestion))
					{
						try
						{
							string oneTimePasswordCode;
							string value;
							OneTimePasswordAuthenticationProvider.ParsePasswordQuestion(membershipUser.PasswordQuestion, out oneTimePasswordCode, out value);
							HttpCookie oneTimePasswordCookie = context.Request.Cookies["OneTimePassword"];
							string session = context.Request.Headers["X-One-Time-Password"] ?? ((oneTimePasswordCookie == null) ? null : oneTimePasswordCookie.Value);
							OneTimePasswordAuthenticationProvider instance = OneTimePasswordAuthenticationProvider.GetInstance(value);
							flag = instance.ValidateOneTimePassword(membershipUser.UserName, oneTimePasswordCode, session);
						}
						catch
						{
							flag = false;
						}
					}
					if (flag)
					{
						formsAuthenticationTicket2 = FormsAuthenticationModule.CreateTicket(membershipUser);
					}
				}
			}
			if (formsAuthenticationTicket2 != null)
			{
				// The principal gets an empty role list.
				context.User = new GenericPrincipal(new FormsIdentity(formsAuthenticationTicket2), new string[0]);
			}
			// By reference comparison, a cookie is written only for a ticket newly created from
			// Basic credentials; a ticket read from the request cookie is left as it is.
			if (formsAuthenticationTicket2 != null && formsAuthenticationTicket2 != formsAuthenticationTicket)
			{
				HttpCookie httpCookie = FormsAuthenticationModule.CreateCookie(formsAuthenticationTicket2);
				if (httpCookie != null)
				{
					context.Response.AppendCookie(httpCookie);
				}
			}
		}
		private void OnEndRequest(object sender, EventArgs e)
		{
			HttpContext context = ((HttpApplication)sender).Context;
			// Acts only on 401 responses.
			if (context.Response.StatusCode != 401)
			{
				return;
			}
			if (this.ShouldRedirectUnauthorizedRequest(context))
			{
				// A reason stored by OnAuthenticateRequest wins; otherwise an anonymous request
				// gets NotAuthenticated and a forms-authenticated one gets
				// PermissionsInsufficient.
				LoginReason? num = context.Items["LoginReason"].AsNullable<LoginReason>();
				LoginReason loginReason = num.GetValueOrDefault();
				if (loginReason == LoginReason.None)
				{
					loginReason = ((FormsAuthenticationModule.GetFormsIdentity(context.User) == null) ? LoginReason.NotAuthenticated : LoginReason.PermissionsInsufficient);
				}
				NameValueCollection nameValueCollection = (context.Request.UrlReferrer == null) ? null : context.Request.UrlReferrer.Query.DecodeQueryString();
				NameValueCollection nameValueCollection2 = new NameValueCollection();
				// A local ReturnUrl found in the referrer's query string is carried forward;
				// otherwise the current raw URL is used.
				nameValueCollection2["ReturnUrl"] = ((nameValueCollection != null && FormsAuthenticationModule.IsLocalUrl(nameValueCollection["ReturnUrl"])) ? nameValueCollection["ReturnUrl"] : context.Request.RawUrl);
				// The reason travels as its integer value.
				nameValueCollection2["Reason"] = ((object)loginReason).To<int>().ToString();
				string str = FormsAuthenticationModule.LoginUrl.EncodeUrl(nameValueCollection2);
				context.Response.Redirect(str);
				return;
			}
			// Without a redirect, a nonzero numeric value in one of these parameters replaces the
			// 401 status, for example Status=403.
			string requestParameter = WebExtensions.GetRequestParameter(context, false, new string[]
			{
				"Unauthorized",
				"Status",
				"Code"
			});
			long num2 = (requestParameter == null) ? 0L : requestParameter.TryParseInt64();
			if (num2 != 0L)
			{
				context.Response.StatusCode = (int)num2;
				return;
			}
			// Otherwise a Basic challenge naming the request host as realm is added, so browsers
			// prompt for credentials that OnAuthenticateRequest then checks.
			string value = string.Format("Basic realm=\"{0}\"", context.Request.Url.Host);
			context.Response.AppendHeader("WWW-Authenticate", value);
		}
		private static bool IsLocalUrl(string url)
		{
			return !string.IsNullOrEmpty(url) && url[0] == '/' && (url.Length == 1 || (url[1] != '/' && url[1] != '\\'));
		}
		/// <summary>
		/// Redirects only for the root of the request, when WebExtensions.GetRequestParameter finds
		/// no Authorization value and none of Suppress, Unauthorized or Redirect.
		/// </summary>
		private bool ShouldRedirectUnauthorizedRequest(HttpContext context)
		{
			return WebExtensions.IsRootOfRequest(context) && WebExtensions.GetRequestParameter(context, true, new string[]
			{
				"Authorization"
			}) == null && WebExtensions.GetRequestParameter(context, false, new string[]
			{
				"Suppress",
				"Unauthorized",
				"Redirect"
			}) == null;
		}
	}
}
