<%@ Page Language="C#" Inherits="Evdevo.BrisaRa.BasePage" %>
<!DOCTYPE html>
<%-- The technician's page: signed-in users only. --%>
<html>
<head runat="server"><title>Host</title></head>
<body>
  <form runat="server">
    <h1>Host</h1>
    <p>Signed in as <%: Evdevo.BrisaRa.FormsAuthenticationModule.GetUserDisplayNameWithFallback(User) %>.</p>
    <p><a href="ChangePassword">Change password</a> | <a href="Administration">Administration</a></p>
  </form>
</body>
</html>
