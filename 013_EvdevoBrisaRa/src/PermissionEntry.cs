/*
 * Defines the permission names and the entry types that allow or deny them, and turns a set of
 * entries into the session-level flags a user holds. CreatePermissionEntry picks the entry type
 * from the permission name. CalculateFieldRelevance applies the same grouping to say which filter
 * fields matter, so the two switches need to list the same names. GetSessionPermissions asks, flag
 * by flag, whether the entries allow a request carrying session type, group name and ownership.
 * Each entry answers through IsMatch, where the subclasses add group and ownership checks to the
 * name test, and all entry classes are XML-serializable and compare by value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web;
using System.Xml.Serialization;

namespace Evdevo.BrisaRa
{
    public static class PermissionInfo
    {
        /// <summary>
        /// The names are matched with == and switch, so they are case-sensitive; an entry saved
        /// with one spelling would not match requests built from a changed constant.
        /// </summary>
        public const string
            AdministratorRoleName = "Administrator",
            AdministerPermission = "Administer",
            ManageSessionGroupsPermission = "ManageSessionGroups",
            CreateSupportSessionPermission = "CreateSupportSession",
            CreateMeetingSessionPermission = "CreateMeetingSession",
            BuildAccessInstallerPermission = "BuildAccessInstaller",
            ManageSharedToolboxPermission = "ManageSharedToolbox",
            ViewSessionGroupPermission = "ViewSessionGroup",
            JoinSessionPermission = "JoinSession",
            EndSessionPermission = "EndSession",
            TransferSessionPermission = "TransferSession",
            EditSessionPermission = "EditSession",
            RunCommandOutsideSessionPermission = "RunCommandOutsideSession",
            AddNoteToSessionPermission = "AddNoteToSession",
            RemoveNoteFromSessionPermission = "RemoveNoteFromSession",
            ReinstallSessionPermission = "ReinstallSession",
            UninstallSessionPermission = "UninstallSession",
            TransferFilesInSessionPermission = "TransferFilesInSession",
            RunSharedToolInSessionPermission = "RunSharedToolInSession",
            HostSessionWithoutConsentPermission = "HostSessionWithoutConsent",
            ViewSessionWithoutConsentPermission = "ViewSessionWithoutConsent";

        /// <summary>
        /// The six global permissions get a plain PermissionEntry whose detail check always passes,
        /// so the filter arguments are dropped for them. ViewSessionGroup keeps the group filter
        /// and name but no ownership filter. Every other name, including an unknown one, gets the
        /// full ownership entry.
        /// </summary>
        public static PermissionEntry CreatePermissionEntry(string permissionName, SessionGroupFilter sessionGroupFilter, OwnershipFilter ownershipFilter, string sessionGroupName)
        {
            switch (permissionName)
            {
                case PermissionInfo.AdministerPermission:
                case PermissionInfo.ManageSessionGroupsPermission:
                case PermissionInfo.CreateSupportSessionPermission:
                case PermissionInfo.CreateMeetingSessionPermission:
                case PermissionInfo.BuildAccessInstallerPermission:
                case PermissionInfo.ManageSharedToolboxPermission:
                    return new PermissionEntry { Name = permissionName };

                case PermissionInfo.ViewSessionGroupPermission:
                    return new SessionPermissionEntry { Name = permissionName, SessionGroupFilter = sessionGroupFilter, SessionGroupName = sessionGroupName };

                default:
                    return new SessionOwnershipPermissionEntry { Name = permissionName, SessionGroupFilter = sessionGroupFilter, SessionGroupName = sessionGroupName, OwnershipFilter = ownershipFilter };
            }
        }

        /// <summary>
        /// Builds a new array on each call, listing every permission constant except
        /// AdministratorRoleName in declaration order; a new constant is absent from it until added
        /// here.
        /// </summary>
        public static string[] GetPermissionNames()
        {
            return new[]
                {
                    AdministerPermission,
                    ManageSessionGroupsPermission,
                    CreateSupportSessionPermission,
                    CreateMeetingSessionPermission,
                    BuildAccessInstallerPermission,
                    ManageSharedToolboxPermission,
                    ViewSessionGroupPermission,
                    JoinSessionPermission,
                    EndSessionPermission,
                    TransferSessionPermission,
                    EditSessionPermission,
                    RunCommandOutsideSessionPermission,
                    AddNoteToSessionPermission,
                    RemoveNoteFromSessionPermission,
                    ReinstallSessionPermission,
                    UninstallSessionPermission,
                    TransferFilesInSessionPermission,
                    RunSharedToolInSessionPermission,
                    HostSessionWithoutConsentPermission,
                    ViewSessionWithoutConsentPermission
                };
        }

        /// <summary>
        /// Uses the same three groups as CreatePermissionEntry to tell which inputs affect the
        /// entry that would be built. The group name matters only when the filter is
        /// SpecificSessionGroup; e.g. JoinSession with SupportSessionGroups sets the filter and
        /// ownership flags true and the name flag false.
        /// </summary>
        public static void CalculateFieldRelevance(string permissionName, SessionGroupFilter sessionGroupFilter, string sessionGroupName, out bool sessionGroupFilterRelevant, out bool ownershipFilterRelevant, out bool sessionGroupNameRelevant)
        {
            switch (permissionName)
            {
                case PermissionInfo.AdministerPermission:
                case PermissionInfo.ManageSessionGroupsPermission:
                case PermissionInfo.CreateSupportSessionPermission:
                case PermissionInfo.CreateMeetingSessionPermission:
                case PermissionInfo.BuildAccessInstallerPermission:
                case PermissionInfo.ManageSharedToolboxPermission:
                    sessionGroupFilterRelevant = ownershipFilterRelevant = sessionGroupNameRelevant = false;
                    break;

                case PermissionInfo.ViewSessionGroupPermission:
                    sessionGroupFilterRelevant = true;
                    sessionGroupNameRelevant = sessionGroupFilter == SessionGroupFilter.SpecificSessionGroup;
                    ownershipFilterRelevant = false;
                    break;

                default:
                    sessionGroupFilterRelevant = true;
                    sessionGroupNameRelevant = sessionGroupFilter == SessionGroupFilter.SpecificSessionGroup;
                    ownershipFilterRelevant = true;
                    break;
            }
        }

        /// <summary>
        /// Resolves the well-known SID to its account name and keeps the text after the last
        /// backslash, so a "DOMAIN\Group" form yields "Group" and a name without a backslash comes
        /// back whole.
        /// </summary>
        public static string GetWindowsGroupName(WellKnownSidType wellKnownSidType)
        {
            return new SecurityIdentifier(wellKnownSidType, null).Translate(typeof(NTAccount)).As<NTAccount>().SafeNav(a => a.Value).SafeNav(n => n.Split('\\').LastOrDefault());
        }

        /// <summary>
        /// Starts from no flags and ORs in one flag for each permission the entries allow. Some
        /// flags are never set for some session types, whatever the entries grant: Transfer is
        /// skipped for Access sessions, Reinstall and Uninstall are checked only for Access, and
        /// the run-command, toolbox, shared-tool, file-transfer and without-consent flags are
        /// skipped for Meeting. E.g. a Meeting session with JoinSession and
        /// RunCommandOutsideSession granted yields only Join.
        /// </summary>
        public static SessionPermissions GetSessionPermissions(IEnumerable<PermissionEntry> permissionEntries, SessionType sessionType, string sessionGroupName, bool isOwned)
        {
            SessionPermissions sessionPermissions = 0;

            if (HasSessionPermission(permissionEntries, PermissionInfo.JoinSessionPermission, sessionType, sessionGroupName, isOwned))
                sessionPermissions |= SessionPermissions.Join;

            if (HasSessionPermission(permissionEntries, PermissionInfo.EndSessionPermission, sessionType, sessionGroupName, isOwned))
                sessionPermissions |= SessionPermissions.End;

            if (sessionType != SessionType.Access)
                if (HasSessionPermission(permissionEntries, PermissionInfo.TransferSessionPermission, sessionType, sessionGroupName, isOwned))
                    sessionPermissions |= SessionPermissions.Transfer;

            if (HasSessionPermission(permissionEntries, PermissionInfo.EditSessionPermission, sessionType, sessionGroupName, isOwned))
                sessionPermissions |= SessionPermissions.Edit;

            if (sessionType != SessionType.Meeting)
                if (HasSessionPermission(permissionEntries, PermissionInfo.RunCommandOutsideSessionPermission, sessionType, sessionGroupName, isOwned))
                    sessionPermissions |= SessionPermissions.RunCommand;

            if (HasSessionPermission(permissionEntries, PermissionInfo.AddNoteToSessionPermission, sessionType, sessionGroupName, isOwned))
                sessionPermissions |= SessionPermissions.AddNote;

            if (HasSessionPermission(permissionEntries, PermissionInfo.RemoveNoteFromSessionPermission, sessionType, sessionGroupName, isOwned))
                sessionPermissions |= SessionPermissions.RemoveNote;

            if (sessionType == SessionType.Access)
                if (HasSessionPermission(permissionEntries, PermissionInfo.ReinstallSessionPermission, sessionType, sessionGroupName, isOwned))
                    sessionPermissions |= SessionPermissions.Reinstall;

            if (sessionType == SessionType.Access)
                if (HasSessionPermission(permissionEntries, PermissionInfo.UninstallSessionPermission, sessionType, sessionGroupName, isOwned))
                    sessionPermissions |= SessionPermissions.Uninstall;

            // CreatePermissionEntry makes ManageSharedToolbox a plain PermissionEntry, whose
            // detail check ignores session type, group and ownership, so such a grant reaches
            // every non-Meeting session.
            if (sessionType != SessionType.Meeting)
                if (HasSessionPermission(permissionEntries, PermissionInfo.ManageSharedToolboxPermission, sessionType, sessionGroupName, isOwned))
                    sessionPermissions |= SessionPermissions.ManageSharedToolbox;

            if (sessionType != SessionType.Meeting)
                if (HasSessionPermission(permissionEntries, PermissionInfo.RunSharedToolInSessionPermission, sessionType, sessionGroupName, isOwned))
                    sessionPermissions |= SessionPermissions.RunSharedTool;

            if (sessionType != SessionType.Meeting)
                if (HasSessionPermission(permissionEntries, PermissionInfo.TransferFilesInSessionPermission, sessionType, sessionGroupName, isOwned))
                    sessionPermissions |= SessionPermissions.TransferFiles;

            if (sessionType != SessionType.Meeting)
                if (HasSessionPermission(permissionEntries, PermissionInfo.HostSessionWithoutConsentPermission, sessionType, sessionGroupName, isOwned))
                    sessionPermissions |= SessionPermissions.HostWithoutConsent;

            if (sessionType != SessionType.Meeting)
                if (HasSessionPermission(permissionEntries, PermissionInfo.ViewSessionWithoutConsentPermission, sessionType, sessionGroupName, isOwned))
                    sessionPermissions |= SessionPermissions.ViewWithoutConsent;

            return sessionPermissions;
        }

        /// <summary>
        /// Builds the most detailed request type so that a plain, a session or an ownership entry
        /// can each read the fields it filters on; weighing allow and deny across the entries is
        /// left to Permissions.HasPermission.
        /// </summary>
        static bool HasSessionPermission(IEnumerable<PermissionEntry> permissionEntries, string permissionName, SessionType sessionType, string sessionGroupName, bool isOwned)
        {
            var request = new SessionOwnershipPermissionRequest
                {
                    Name = permissionName,
                    SessionType = sessionType,
                    SessionGroupName = sessionGroupName,
                    IsOwned = isOwned
                };

            return Permissions.HasPermission(request, permissionEntries);
        }
    }

    /// <summary>
    /// XmlInclude lets XmlSerializer read and write both subclasses where a PermissionEntry is
    /// declared.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(SessionPermissionEntry)), XmlInclude(typeof(SessionOwnershipPermissionEntry))]
    public class PermissionEntry
    {
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Whether the entry allows or denies; IsMatch ignores it, so combining allow and deny
        /// matches falls to whoever calls IsMatch.
        /// </summary>
        [XmlAttribute]
        public AccessControlType AccessControlType { get; set; }

        /// <summary>
        /// A request with a null Name matches every entry regardless of details; otherwise the name
        /// must be equal, case included, and the subclass detail check must pass.
        /// </summary>
        public bool IsMatch(PermissionRequest request)
        {
            return request.Name == null || (request.Name == Name && IsDetailMatch(request));
        }

        /// <summary>
        /// Plain entries carry no session details, so any request with their name matches.
        /// </summary>
        public virtual bool IsDetailMatch(PermissionRequest request)
        {
            return true;
        }

        /// <summary>
        /// Equality covers name and access type only; subclasses add their own fields, and
        /// GetHashCode combines the same fields so equal entries hash alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as PermissionEntry;

            return other != null
                && other.Name == Name
                && other.AccessControlType == AccessControlType;
        }

        public override int GetHashCode()
        {
            return Extensions.GetCombinedHashCode(0, Name, AccessControlType);
        }

        public override string ToString()
        {
            return Name ?? string.Empty;
        }
    }

    [Serializable]
    public class SessionPermissionEntry : PermissionEntry
    {
        [XmlAttribute]
        public SessionGroupFilter SessionGroupFilter { get; set; }

        [XmlAttribute]
        public string SessionGroupName { get; set; }

        /// <summary>
        /// A request that is not a SessionPermissionRequest fails every filter listed here and
        /// passes only for other filter values. The type filters test the request's SessionType,
        /// e.g. SupportSessionGroups rejects a Meeting request. SpecificSessionGroup compares names
        /// with ==, so case must agree.
        /// </summary>
        public override bool IsDetailMatch(PermissionRequest request)
        {
            var sessionPermissionRequest = request as SessionPermissionRequest;

            switch (SessionGroupFilter)
            {
                case SessionGroupFilter.SupportSessionGroups: return sessionPermissionRequest != null && sessionPermissionRequest.SessionType == SessionType.Support;
                case SessionGroupFilter.MeetingSessionGroups: return sessionPermissionRequest != null && sessionPermissionRequest.SessionType == SessionType.Meeting;
                case SessionGroupFilter.AccessSessionGroups: return sessionPermissionRequest != null && sessionPermissionRequest.SessionType == SessionType.Access;
                case SessionGroupFilter.SpecificSessionGroup: return sessionPermissionRequest != null && sessionPermissionRequest.SessionGroupName == SessionGroupName;
                default: return true;
            }
        }

        /// <summary>
        /// Group names compare ignoring case here, while IsDetailMatch compares them exactly.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as SessionPermissionEntry;

            return base.Equals(obj)
                && other != null
                && other.SessionGroupFilter == SessionGroupFilter
                && string.Equals(other.SessionGroupName, SessionGroupName, StringComparison.InvariantCultureIgnoreCase);
        }

        public override int GetHashCode()
        {
            // Lowercasing the name, with null treated as empty, keeps the hash equal for names
            // that Equals treats as equal.
            return Extensions.GetCombinedHashCode(base.GetHashCode(), SessionGroupFilter, (SessionGroupName ?? string.Empty).ToLowerInvariant());
        }

        /// <summary>
        /// Gives e.g. "ViewSessionGroup: 'Helpdesk'" for a specific group, or "JoinSession:
        /// SupportSessionGroups" otherwise.
        /// </summary>
        public override string ToString()
        {
            if (SessionGroupFilter == SessionGroupFilter.SpecificSessionGroup)
                return base.ToString() + ": '" + SessionGroupName + "'";

            return base.ToString() + ": " + SessionGroupFilter;
        }
    }

    [Serializable]
    public class SessionOwnershipPermissionEntry : SessionPermissionEntry
    {
        [XmlAttribute]
        public OwnershipFilter OwnershipFilter { get; set; }

        /// <summary>
        /// The group check must pass first. Then OwnedAndUnowned accepts any request, OnlyOwned
        /// needs IsOwned true, and any other filter value needs IsOwned false. A request without
        /// ownership information is rejected unless the filter is OwnedAndUnowned.
        /// </summary>
        public override bool IsDetailMatch(PermissionRequest request)
        {
            var sessionOwnershipPermissionRequest = request as SessionOwnershipPermissionRequest;

            return base.IsDetailMatch(request)
                && (OwnershipFilter == OwnershipFilter.OwnedAndUnowned || (sessionOwnershipPermissionRequest != null && sessionOwnershipPermissionRequest.IsOwned == (OwnershipFilter == OwnershipFilter.OnlyOwned)));
        }

        public override bool Equals(object obj)
        {
            var other = obj as SessionOwnershipPermissionEntry;

            return base.Equals(obj)
                && other != null
                && other.OwnershipFilter == OwnershipFilter;
        }

        public override int GetHashCode()
        {
            return Extensions.GetCombinedHashCode(base.GetHashCode(), OwnershipFilter);
        }

        public override string ToString()
        {
            // Appends the ownership filter to the group text, e.g. "JoinSession:
            // SupportSessionGroups, OnlyOwned".
            return base.ToString() + ", " + OwnershipFilter;
        }
    }

    /// <summary>
    /// Base request carrying only a permission name; a null Name makes IsMatch accept any entry.
    /// </summary>
    public class PermissionRequest
    {
        public string Name { get; set; }
    }
}
