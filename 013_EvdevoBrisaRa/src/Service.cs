using System;
using System.Linq;

namespace Evdevo.BrisaRa
{
  /// <summary>
  /// The web service at Service.ashx (Service.ashx/&lt;Method&gt;): the Session Manager's groups and
  /// sessions as the signed-in user may see them, and the long poll on its changes.
  /// </summary>
  public class Service : WebServiceBase
  {
    [DemandPermission(PermissionInfo.ManageSessionGroupsPermission)]
    public SessionGroup[] GetSessionGroups()
    {
      using (var sessionManager = ServiceChannelPool<ISessionManagerChannel>.Instance.Borrow())
        return sessionManager.GetSessionGroups();
    }

    [DemandPermission(PermissionInfo.ManageSessionGroupsPermission)]
    public void SaveSessionGroups(SessionGroup[] sessionGroups)
    {
      using (var sessionManager = ServiceChannelPool<ISessionManagerChannel>.Instance.Borrow())
        sessionManager.SaveSessionGroups(sessionGroups);
    }

    /// <summary>
    /// The groups the user may view, with their session counts and versions.
    /// </summary>
    public SessionGroupSummary[] GetSessionGroupSummaries()
    {
      var permissionEntries = Permissions.GetEntriesForUser();
      using (var sessionManager = ServiceChannelPool<ISessionManagerChannel>.Instance.Borrow())
        return sessionManager.GetSessionGroupSummaries(null).Where(sgs => CanViewSessionGroup(permissionEntries, sgs)).ToArray();
    }

    /// <summary>
    /// The sessions of a group the user may view.
    /// </summary>
    public SessionSummary[] GetSessionSummaries(string sessionGroupName)
    {
      var permissionEntries = Permissions.GetEntriesForUser();
      using (var sessionManager = ServiceChannelPool<ISessionManagerChannel>.Instance.Borrow())
      {
        var sessionGroup = sessionManager.GetSessionGroups().FirstOrDefault(sg => sg.Name == sessionGroupName);
        if (sessionGroup == null || !CanViewSessionGroup(permissionEntries, sessionGroup))
          throw new System.Security.SecurityException("Needs permission.");

        return sessionManager.GetSessionSummaries(sessionGroupName, null, null);
      }
    }

    /// <summary>
    /// The long poll: completes with the Session Manager's version once it differs from the
    /// given one, or with the same version after returnIfNoChangeAfterMilliseconds (null waits
    /// for a change).
    /// </summary>
    public IAsyncResult BeginWaitForChange(long version, long? returnIfNoChangeAfterMilliseconds, AsyncCallback callback, object state)
    {
      var result = WaitForChangeManager.BeginWaitForChange(version, returnIfNoChangeAfterMilliseconds, callback, state);
      // A poll still waiting when the web server shuts down is aborted.
      HttpAsyncResultManager.EnlistResult(result);
      return result;
    }

    public long EndWaitForChange(IAsyncResult result)
    {
      HttpAsyncResultManager.DelistResult(result);
      return WaitForChangeManager.EndWaitForChange(result);
    }

    static bool CanViewSessionGroup(System.Collections.Generic.IEnumerable<PermissionEntry> permissionEntries, SessionGroupBase sessionGroup)
    {
      return Permissions.HasPermission(new SessionPermissionRequest { Name = PermissionInfo.ViewSessionGroupPermission, SessionType = sessionGroup.SessionType, SessionGroupName = sessionGroup.Name }, permissionEntries);
    }
  }
}
