<%@ Page Language="C#" Inherits="Evdevo.BrisaRa.BasePage" %>
<!DOCTYPE html>
<%-- Changes the signed-in user's password through the membership provider. --%>
<html>
<head runat="server"><title>Change Password</title></head>
<body>
  <form runat="server">
    <h1>Change Password</h1>
    <asp:ChangePassword ID="ChangePasswordControl" runat="server" />
  </form>
</body>
</html>
