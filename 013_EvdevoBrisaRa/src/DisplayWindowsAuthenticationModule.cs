/*
 * Under Windows authentication, replaces the request's principal with one whose identity reports a
 * shorter display name. If authentication left no Windows identity or an anonymous one,
 * credentials from GetBasicAuthorizationCredentials are tried through TryLogonUser. The resulting
 * token is wrapped in a nested WindowsIdentity subclass whose Name is computed once and cached. At
 * the end of any request answered with 401, authentication headers are added.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Configuration;

namespace Evdevo.BrisaRa
{
  public class DisplayWindowsAuthenticationModule: IHttpModule
  {
    public void Dispose()
    {
    }

    public void Init(HttpApplication context)
    {
      // The handlers are registered only when the site runs under Windows authentication; in any
      // other mode the module does nothing.
      if (WebConfigurationManager.AuthenticationMode == AuthenticationMode.Windows)
      {
        context.AssertArgumentNonNull();
        context.AuthenticateRequest += OnAuthenticateRequest;
        context.EndRequest += OnEndRequest;
      }
    }

    void OnAuthenticateRequest(object sender, EventArgs e)
    {
      HttpApplication httpApplication = (HttpApplication)sender;
      WindowsIdentity windowsIdentity = httpApplication.Context.User == null ? null : httpApplication.Context.User.Identity as WindowsIdentity;

      if (windowsIdentity == null || windowsIdentity.IsAnonymous)
      {
        var networkCredential = httpApplication.Context.GetBasicAuthorizationCredentials();
        if (networkCredential != null)
          windowsIdentity = Singleton<Toolkit>.Instance.TryLogonUser(networkCredential);
      }

      // The WindowsIdentity constructor rejects a zero token, so in that case the existing
      // principal is left as it is.
      if (windowsIdentity != null && windowsIdentity.Token != IntPtr.Zero)
      {
        DisplayWindowsIdentity displayWindowsIdentity = new DisplayWindowsIdentity(windowsIdentity.Token);
        httpApplication.Context.User = new WindowsPrincipal(displayWindowsIdentity);
      }
    }

    void OnEndRequest(object sender, EventArgs e)
    {
      HttpContext context = ((HttpApplication)sender).Context;

      // Only 401 responses get the headers; the first argument passes whether the connection is
      // HTTPS.
      if (context.Response.StatusCode == 401)
        context.AddAuthenticationHeaders(context.Request.IsSecureConnection, true);
    }

    [Serializable]
    class DisplayWindowsIdentity: WindowsIdentity
    {
      /// <summary>
      /// Cached display name; it stays null until Name is first read.
      /// </summary>
      string name;

      public DisplayWindowsIdentity(IntPtr userToken) : base(userToken) { }

      public DisplayWindowsIdentity(SerializationInfo info, StreamingContext context) : base(info, context) { }

      public override string Name
      {
        get
        {
          if (name == null)
          {
            // GetUserNameEx reports on the user of the calling thread, so the lookup runs while
            // impersonating this identity, and the using block reverts the impersonation.
            using (this.Impersonate())
            {
              var buffer = new StringBuilder(1024);
              uint size = (uint)buffer.Capacity;
              // A nonzero return means success, and only the text after the last newline is kept:
              // a result of "A\nB" yields "B".
              if (DisplayWindowsIdentity.GetUserNameEx(9, buffer, ref size) != 0)
                name = buffer.ToString().Split('\n').LastOrDefault();
            }

            if (name == null)
              name = base.Name.Split('\\').LastOrDefault();
          }

          return name;
        }
      }

      [DllImport("secur32", CharSet = CharSet.Auto, SetLastError = true)]
      [SuppressUnmanagedCodeSecurity]
      static extern byte GetUserNameEx(int nameFormat, StringBuilder userName, ref uint userNameSize);
    }
  }
}
