<%@ Page Language="C#" Inherits="Evdevo.BrisaRa.BasePage" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="Evdevo.BrisaRa" %>
<!DOCTYPE html>
<%-- Administration: users whose roles grant the Administer permission. --%>
<script runat="server">
  protected void Page_Load(object sender, EventArgs e)
  {
    Permissions.AssertPermission(PermissionInfo.AdministerPermission, false);

    // A read-only provider (a directory) can't list its users.
    if (Membership.Provider is IReadOnlyMembershipProvider) return;
    Users.DataSource = Membership.Provider.GetAllMembershipUsers().Select(u => u.UserName + " (" + string.Join(", ", Roles.GetRolesForUser(u.UserName)) + ")");
    Users.DataBind();
  }
</script>
<html>
<head runat="server"><title>Administration</title></head>
<body>
  <form runat="server">
    <h1>Administration</h1>
    <h2>Users</h2>
    <asp:BulletedList ID="Users" runat="server" />
  </form>
</body>
</html>
