<%@ Page Language="C#" %>
<%@ Import Namespace="Evdevo.BrisaRa" %>
<%@ Register TagPrefix="brisa" Namespace="Evdevo.BrisaRa" Assembly="Server" %>
<!DOCTYPE html>
<%-- Signs in with user name and password, then, for a user whose password question names a
     one-time password provider, with the code that provider checks; success gives the forms
     ticket cookie and returns to ReturnUrl. --%>
<script runat="server">
  protected void Page_Load(object sender, EventArgs e)
  {
    var reason = (LoginReason)Request.QueryString[ServerConstants.LoginReasonParameterName].TryParseInt64();
    if (!IsPostBack && reason != LoginReason.None)
      Message.Text = "Please log in (" + reason + ").";
  }

  protected void OnLoginClick(object sender, EventArgs e)
  {
    if (!Membership.ValidateUser(UserNameBox.Text, PasswordBox.Text))
    {
      Message.Text = "Login failed.";
      return;
    }

    var user = Membership.GetUser(UserNameBox.Text, false);

    if (OneTimePasswordAuthenticationProvider.RequiresOneTimePassword(user.PasswordQuestion))
    {
      string userKey, providerKey;
      OneTimePasswordAuthenticationProvider.ParsePasswordQuestion(user.PasswordQuestion, out userKey, out providerKey);
      var provider = OneTimePasswordAuthenticationProvider.GetInstance(providerKey);

      if (!OneTimePasswordPanel.Visible)
      {
        provider.PrepareOneTimePassword(user.UserName, userKey, WebResourceManager.Instance);
        OneTimePasswordPanel.Visible = true;
        Message.Text = "Enter your one-time password.";
        return;
      }

      if (!provider.ValidateOneTimePassword(user.UserName, userKey, OneTimePasswordBox.Text))
      {
        Message.Text = "Wrong one-time password.";
        return;
      }
    }

    Response.AppendCookie(Evdevo.BrisaRa.FormsAuthenticationModule.CreateCookie(Evdevo.BrisaRa.FormsAuthenticationModule.CreateTicket(user)));
    // Mono's GetRedirectUrl gives its own default page when there is no ReturnUrl.
    Response.Redirect(Request.QueryString[ServerConstants.LoginReturnUrlParameterName] == null ? FormsAuthentication.DefaultUrl : FormsAuthentication.GetRedirectUrl(user.UserName, false));
  }
</script>
<html>
<head runat="server"><title>Login</title></head>
<body>
  <form runat="server">
    <h1>Login</h1>
    <asp:Label ID="Message" runat="server" EnableViewState="false" />
    <p>User name: <asp:TextBox ID="UserNameBox" runat="server" /></p>
    <p>Password: <brisa:PasswordTextBox ID="PasswordBox" runat="server" /></p>
    <asp:Panel ID="OneTimePasswordPanel" runat="server" Visible="false">
      <p>One-time password: <asp:TextBox ID="OneTimePasswordBox" runat="server" /></p>
    </asp:Panel>
    <asp:Button ID="LoginButton" runat="server" Text="Login" OnClick="OnLoginClick" />
  </form>
</body>
</html>
