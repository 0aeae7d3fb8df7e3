/*
 * Turns a provider's configuration collection into a typed settings object and builds ASP.NET
 * membership provider layers on top of it. Initialize creates the TSettings instance and copies
 * into each property the config entry whose key is that property's XmlAttribute name. The settings
 * members reuse the same reflection metadata: callers pass property names, while the config is
 * addressed by attribute names. ReadOnlyMembershipProvider rejects every user-changing call.
 * SimpleReadOnlyMembershipProvider keeps only role lookup, caching it per provider type and user,
 * and subclasses supply QueryRolesForUser.
 */
namespace Evdevo.BrisaRa
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Reflection;
    using System.Web;
    using System.Web.Security;
    using System.Xml.Serialization;

    public abstract class MembershipProviderBase<TSettings> : MembershipProviderBase
    {
        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, config);

            // TSettings needs a public parameterless constructor. Settings must be assigned before
            // the reflection below, because GetSettingsInfos reads Settings.GetType().
            Settings = (TSettings)Activator.CreateInstance(typeof(TSettings));

            // Config keys absent from the collection give null and are dropped, so those
            // properties keep their constructor defaults. The remaining strings are converted to
            // the property type; for example, "5" under maxInvalidPasswordAttempts becomes Int32
            // 5.
            GetSettingsInfos(false).Select(t => Tuple.Create(t.Item1, config[t.Item2]))
                .Where(t => t.Item2 != null)
                .TrySelect(t => Tuple.Create(t.Item1, Convert.ChangeType(t.Item2, t.Item1.PropertyType)))
                .Where(t => t != null)
                .ForEach(
                    t =>
                    {
                        t.Item1.SetValue(Settings, t.Item2, null);
                    });
        }

        /// <summary>
        /// Holds the default value (null for reference types) until Initialize assigns it, so the
        /// settings members below work only after initialization.
        /// </summary>
        protected TSettings Settings { get; private set; }

        /// <summary>
        /// Yields a (property, config key) pair for each public property whose XmlAttribute names
        /// an attribute; a property without one is never loaded or saved. When limitToUserSettings
        /// is true, properties marked XmlIgnore are left out as well.
        /// </summary>
        private IEnumerable<Tuple<PropertyInfo, string>> GetSettingsInfos(bool limitToUserSettings)
        {
            return from p in Settings.GetType().GetProperties()
                   where !limitToUserSettings ||
                       p.GetCustomAttribute<XmlIgnoreAttribute>() == null
                   select Tuple.Create(p, p.GetCustomAttribute<XmlAttributeAttribute>()) into t
                   where
                       t.Item2 != null && t.Item2.AttributeName != null
                   select Tuple.Create(t.Item1, t.Item2.AttributeName);
        }

        public override int GetNumberOfUsersOnline()
        {
            throw new NotSupportedException();
        }

        public override string GetPassword(string userName, string answer)
        {
            throw new NotSupportedException();
        }

        public override string ResetPassword(string userName, string answer)
        {
            throw new NotSupportedException();
        }

        public override bool EnablePasswordRetrieval { get { throw new NotSupportedException(); } }
        public override bool EnablePasswordReset { get { throw new NotSupportedException(); } }
        public override bool RequiresQuestionAndAnswer { get { throw new NotSupportedException(); } }
        public override bool RequiresUniqueEmail { get { throw new NotSupportedException(); } }
        public override string ApplicationName { get; set; }
        public override MembershipPasswordFormat PasswordFormat { get { return MembershipPasswordFormat.Hashed; } }
        /// <summary>
        /// Lists property names and types rather than config keys, and leaves out XmlIgnore
        /// properties, so such a property can be loaded by Initialize yet not appear here.
        /// </summary>
        public override IEnumerable<Tuple<string, Type>> GetSettingsInfos()
        {
            return from t in GetSettingsInfos(true)
                   select Tuple.Create(t.Item1.Name, t.Item1.PropertyType);
        }

        /// <summary>
        /// Matches on the property name, e.g. "MinRequiredPasswordLength" rather than its key
        /// "minRequiredPasswordLength", and XmlIgnore properties are included.
        /// </summary>
        public override object GetSettingsValue(string parameterName)
        {
            return
                GetSettingsInfos(false)
                    .Where(p => p.Item1.Name == parameterName)
                    .FirstOrDefault().SafeNav(p => p.Item1.GetValue(Settings, null));
        }

        public override void SaveSettingToConfiguration(NameValueCollection config, string name, string value)
        {
            var settingsInfosArray = GetSettingsInfos(false).ToArray();

            // First throws InvalidOperationException when no property has this name.
            var item = settingsInfosArray.First(si => si.Item1.Name == name);

            // Writes under the attribute key, so the name "PasswordAttemptWindow" stores
            // config["passwordAttemptWindow"]; the live Settings object is left unchanged.
            config[item.Item2] = value;
        }
    }

    /// <summary>
    /// Every member here throws NotSupportedException, so users cannot be created, changed,
    /// unlocked or deleted through this provider.
    /// </summary>
    public abstract class ReadOnlyMembershipProvider<TSettings> : MembershipProviderBase<TSettings>, IReadOnlyMembershipProvider
    {
        public override bool ChangePassword(string userName, string oldPassword, string newPassword)
        {
            throw new NotSupportedException();
        }

        public override MembershipUser CreateUser(string userName, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            throw new NotSupportedException();
        }

        public override bool DeleteUser(string userName, bool deleteAllRelatedData)
        {
            throw new NotSupportedException();
        }

        public override bool UnlockUser(string userName)
        {
            throw new NotSupportedException();
        }

        public override void UpdateUser(MembershipUser user)
        {
            throw new NotSupportedException();
        }

        public override bool ChangePasswordQuestionAndAnswer(string userName, string password, string newPasswordQuestion, string newPasswordAnswer)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Search, paging, role membership changes and password policy members throw
    /// NotSupportedException; GetRolesForUser is the one working role member.
    /// </summary>
    public abstract class SimpleReadOnlyMembershipProvider<TSettings> : ReadOnlyMembershipProvider<TSettings>, IRoleMembershipProvider
    {
        protected abstract string[] QueryRolesForUser(string userName);

        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override MembershipUserCollection FindUsersByName(string userNameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            throw new NotSupportedException();
        }

        public override string GetUserNameByEmail(string email)
        {
            throw new NotSupportedException();
        }

        public void AddUsersToRoles(string[] userNames, string[] roleNames)
        {
            throw new NotSupportedException();
        }

        public void RemoveUsersFromRoles(string[] userNames, string[] roleNames)
        {
            throw new NotSupportedException();
        }

        public string[] GetUsersInRole(string roleName)
        {
            throw new NotSupportedException();
        }

        public override int MaxInvalidPasswordAttempts
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public override int MinRequiredNonAlphanumericCharacters
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public override int MinRequiredPasswordLength
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public override int PasswordAttemptWindow
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public override string PasswordStrengthRegularExpression
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public string[] GetRolesForUser(string userName, bool useCache)
        {
            // The runtime type name keeps providers of different types from sharing entries:
            // WindowsMembershipProvider with user "alice" uses the key
            // "WindowsMembershipProvideralice". Instances of the same type share entries.
            var key = this.GetType().Name + userName;

            // The cast assumes that whatever is cached under this key is a string array.
            var result = useCache ? (string[])SecurityCacheManager.Lookup(key) : null;

            // With useCache false the lookup is skipped, but the fresh result is still inserted,
            // which refreshes the entry for later cached calls.
            if (result == null)
            {
                result = QueryRolesForUser(userName);
                SecurityCacheManager.Insert(key, result);
            }

            return result;
        }
    }
}
