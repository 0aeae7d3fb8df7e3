<%@ Page Language="C#" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="Evdevo.BrisaRa" %>
<%@ Register TagPrefix="brisa" Namespace="Evdevo.BrisaRa" Assembly="Server" %>
<!DOCTYPE html>
<%-- First start: creates the administrator in the Administrator role, gives that role every
     permission and marks setup complete in web.config (which restarts the web server's domain). --%>
<script runat="server">
  // The wizard stays on a step whose validators fail.
  protected void OnNextButtonClick(object sender, WizardNavigationEventArgs e)
  {
    e.Cancel = !Page.IsValid;
  }

  protected void OnFinishButtonClick(object sender, WizardNavigationEventArgs e)
  {
    Membership.Provider.CreateUser(UserNameBox.Text, PasswordBox.Text);

    Permissions.Provider.SaveRoles(new[]
    {
      new Role
      {
        Name = PermissionInfo.AdministratorRoleName,
        PermissionEntries = PermissionInfo.GetPermissionNames().Select(n => PermissionInfo.CreatePermissionEntry(n, SessionGroupFilter.AllSessionGroups, OwnershipFilter.OwnedAndUnowned, null)).ToArray()
      }
    });
    Roles.AddUserToRole(UserNameBox.Text, PermissionInfo.AdministratorRoleName);

    var configuration = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration("~");
    SetupModule.MarkSetupComplete(configuration);
    Singleton<ServerToolkit>.Instance.SaveConfiguration(configuration);
  }
</script>
<html>
<head runat="server"><title>Setup</title></head>
<body>
  <form runat="server">
    <h1>Setup</h1>
    <brisa:UnskippableWizard ID="Wizard" runat="server" OnNextButtonClick="OnNextButtonClick" OnFinishButtonClick="OnFinishButtonClick">
      <WizardSteps>
        <asp:WizardStep ID="AdministratorStep" runat="server" Title="Administrator">
          <p>User name: <asp:TextBox ID="UserNameBox" runat="server" />
            <asp:RequiredFieldValidator ID="UserNameRequired" runat="server" ControlToValidate="UserNameBox" Text="A user name is required." /></p>
          <p>Password: <brisa:PasswordTextBox ID="PasswordBox" runat="server" />
            <asp:RequiredFieldValidator ID="PasswordRequired" runat="server" ControlToValidate="PasswordBox" Text="A password is required." /></p>
          <p>Confirm password: <brisa:PasswordTextBox ID="ConfirmPasswordBox" runat="server" />
            <asp:CompareValidator ID="PasswordCompare" runat="server" ControlToValidate="PasswordBox" ControlToCompare="ConfirmPasswordBox" Text="The passwords do not match." /></p>
        </asp:WizardStep>
        <asp:WizardStep ID="FinishStep" runat="server" Title="Finish" StepType="Finish">
          <p>Create the administrator and finish setup.</p>
        </asp:WizardStep>
        <asp:WizardStep ID="CompleteStep" runat="server" Title="Complete" StepType="Complete">
          <p>Setup is complete. <a href="Administration">Administration</a></p>
        </asp:WizardStep>
      </WizardSteps>
    </brisa:UnskippableWizard>
  </form>
</body>
</html>
