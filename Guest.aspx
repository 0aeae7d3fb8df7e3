<%@ Page Language="C#" %>
<!DOCTYPE html>
<%-- The guest's page: open to anyone. --%>
<html>
<head runat="server"><title>Guest</title></head>
<body>
  <form runat="server">
    <h1>Guest</h1>
    <p>Join a session your technician invited you to.</p>
  </form>
</body>
</html>
