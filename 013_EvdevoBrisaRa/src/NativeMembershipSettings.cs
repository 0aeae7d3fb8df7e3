/*
 * Defines settings classes whose XmlAttribute names are the provider config keys, along with the
 * providers that read them. NativeMembershipProvider returns its password policy values directly
 * from NativeMembershipSettings. WindowsMembershipProvider builds a new domain PrincipalContext
 * from three optional overrides for each user lookup, credential check and role query, and
 * disposes it before returning.
 */
namespace Evdevo.BrisaRa
{
    using System;
    using System.DirectoryServices.AccountManagement;
    using System.Linq;
    using System.Security.Principal;
    using System.Text.RegularExpressions;
    using System.Xml.Serialization;
    using System.Web;
    using System.Web.Security;

    /// <summary>
    /// Keys missing from the config leave the integers at 0 and the expression null.
    /// </summary>
    public class NativeMembershipSettings
    {
        [XmlAttribute("maxInvalidPasswordAttempts")]
        public Int32 MaxInvalidPasswordAttempts { get; set; }

        [XmlAttribute("minRequiredNonAlphanumericCharacters")]
        public Int32 MinRequiredNonAlphanumericCharacters { get; set; }

        [XmlAttribute("minRequiredPasswordLength")]
        public Int32 MinRequiredPasswordLength { get; set; }

        [XmlAttribute("passwordAttemptWindow")]
        public Int32 PasswordAttemptWindow { get; set; }

        [XmlAttribute("passwordStrengthRegularExpression")]
        public String PasswordStrengthRegularExpression { get; set; }
    }

    /// <summary>
    /// The constraint guarantees that Settings carries every policy field the getters below return.
    /// </summary>
    public abstract class NativeMembershipProvider<TSettings> : MembershipProviderBase<TSettings> where TSettings : NativeMembershipSettings
    {
        public override int MaxInvalidPasswordAttempts
        {
            get
            {
                var settings = Settings;

                return settings.MaxInvalidPasswordAttempts;
            }
        }

        public override int MinRequiredNonAlphanumericCharacters
        {
            get
            {
                var settings = Settings;

                return settings.MinRequiredNonAlphanumericCharacters;
            }
        }

        public override int MinRequiredPasswordLength
        {
            get
            {
                var settings = Settings;

                return settings.MinRequiredPasswordLength;
            }
        }

        public override int PasswordAttemptWindow
        {
            get
            {
                var settings = Settings;

                return settings.PasswordAttemptWindow;
            }
        }

        public override string PasswordStrengthRegularExpression
        {
            get
            {
                var settings = Settings;

                return settings.PasswordStrengthRegularExpression;
            }
        }
    }

    public class WindowsMembershipSettings
    {
        [XmlAttribute("directoryServerOverride")]
        public string DirectoryServerOverride { get; set; }

        [XmlAttribute("serviceUserNameOverride")]
        public string ServiceUserNameOverride { get; set; }

        [XmlAttribute("servicePasswordOverride")]
        public string ServicePasswordOverride { get; set; }
    }

    public class WindowsMembershipProvider : SimpleReadOnlyMembershipProvider<WindowsMembershipSettings>
    {
        private PrincipalContext GetPrincipalContext()
        {
            // An empty override becomes null, and so does an absent key, so PrincipalContext uses
            // its own defaults for the server and credentials; only non-empty values replace them.
            return new PrincipalContext(ContextType.Domain, Settings.DirectoryServerOverride == string.Empty ? null : Settings.DirectoryServerOverride, Settings.ServiceUserNameOverride == string.Empty ? null : Settings.ServiceUserNameOverride, Settings.ServicePasswordOverride == string.Empty ? null : Settings.ServicePasswordOverride);
        }

        public override MembershipUser GetUser(string userName, bool userIsOnline)
        {
            // A null or empty name returns null without contacting the directory.
            if (string.IsNullOrEmpty(userName))
            {
                return null;
            }

            using (var context = GetPrincipalContext())
            {
                using (var userPrincipal = UserPrincipal.FindByIdentity(context, userName))
                {
                    // A principal that is not found gives null. The captured group of the bracket
                    // pattern in Description is passed separately from the full Description. Null
                    // dates become DateTime.MinValue, LastLogon fills two date arguments, and the
                    // user is always reported as approved.
                    return userPrincipal == null ? null : new DisplayNameMembershipUser(this.Name, userName, userName, userPrincipal.EmailAddress, userPrincipal.Description.SafeNav(d => d.Match(@"\[([^\[]+)\]").SafeNav(m => m.Groups[1].Value)), userPrincipal.Description, true, userPrincipal.IsAccountLockedOut(), DateTime.MinValue, userPrincipal.LastLogon.GetValueOrDefault(), userPrincipal.LastLogon.GetValueOrDefault(), userPrincipal.LastPasswordSet.GetValueOrDefault(), userPrincipal.AccountLockoutTime.GetValueOrDefault(), userPrincipal.DisplayName);
                }
            }
        }

        public override bool ValidateUser(string userName, string password)
        {
            using (var context = GetPrincipalContext())
            {
                return context.ValidateCredentials(userName, password, ContextOptions.Negotiate);
            }
        }

        protected override string[] QueryRolesForUser(string userName)
        {
            using (var context = GetPrincipalContext())
            {
                using (var userPrincipal = UserPrincipal.FindByIdentity(context, userName))
                {
                    // A group without a Name is reported by its SID string instead.
                    return userPrincipal.SafeNav(up => up.GetAuthorizationGroupsWithFallback()).SafeEnumerate().Select(g => g.Name ?? g.Sid.SafeNav(s => s.ToString())).ToArray();
                }
            }
        }
    }

    public class XmlMembershipSettings : NativeMembershipSettings
    {
        /// <summary>
        /// XmlIgnore removes this property from the public GetSettingsInfos() list, while its
        /// XmlAttribute still lets Initialize load it from the virtualFilePath key.
        /// </summary>
        [XmlIgnore]
        [XmlAttribute("virtualFilePath")]
        public string VirtualFilePath { get; set; }
    }

}
