/*
 * Implements an ASP.NET membership and role store kept as a UserCollection loaded from the XML
 * file at Settings.VirtualFilePath. Initialize must run first, since the collection it loads is
 * also the lock the member methods take. Each changing member looks the user up, edits the
 * in-memory record under the lock and saves the whole collection back to the file before releasing
 * it. Passwords are stored as PBKDF2 hashes salted with the user's creation time, and a successful
 * ValidateUser rewrites a hash of another length into the current 64-byte form. Roles live as a
 * string array on each user.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Linq;
using System.Web.Security;

namespace Evdevo.BrisaRa
{
    public class XmlMembershipProvider : NativeMembershipProvider<XmlMembershipSettings>, IRoleMembershipProvider, IChangeUserNameProvider, IResettable
    {
        /// <summary>
        /// Loaded once in Initialize and never reassigned, which lets it serve as the lock object;
        /// it is null until Initialize runs.
        /// </summary>
        UserCollection users;

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, config);

            users = XmlSerializerUtility.GetApplicationInstance<UserCollection>(Settings.VirtualFilePath);
        }

        /// <summary>
        /// Returns false when the old name is unknown. AlertNameChanging is called while the user
        /// still carries the old name, before the new one is set and saved.
        /// </summary>
        public bool ChangeUserName(string oldUserName, string newUserName)
        {
            lock (users)
            {
                User user = users.TryGetValue(oldUserName);

                if (user == null)
                    return false;

                users.AlertNameChanging(user, newUserName);

                user.Name = newUserName;

                XmlSerializerUtility.SafeSave(users, Settings.VirtualFilePath);

                return true;
            }
        }

        /// <summary>
        /// The old-password check also refuses locked-out users, but a wrong old password here is
        /// not counted toward lockout. A new password that breaks the policy throws
        /// ArgumentException instead of returning false. The new hash reuses CreationDate as salt
        /// and is always the 64-byte form.
        /// </summary>
        public override bool ChangePassword(string userName, string oldPassword, string newPassword)
        {
            lock (users)
            {
                User user = users.TryGetValue(userName);

                if (user == null)
                    return false;

                if (!ValidatePasswordForChange(user, oldPassword))
                    return false;

                ValidateNewPassword(newPassword);

                user.PasswordHash = GetPasswordHash(newPassword, user.CreationDate);

                user.LastPasswordChangedDate = DateTime.UtcNow;

                XmlSerializerUtility.SafeSave(users, Settings.VirtualFilePath);

                return true;
            }
        }

        /// <summary>
        /// A duplicate name, as TryGetValue finds it, returns DuplicateUserName before the password
        /// is looked at; any exception from the policy check becomes InvalidPassword. Nothing is
        /// saved in either case.
        /// </summary>
        public override MembershipUser CreateUser(string userName, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            lock (users)
            {
                User user = users.TryGetValue(userName);

                if (user != null)
                {
                    status = MembershipCreateStatus.DuplicateUserName;
                    return null;
                }

                try
                {
                    ValidateNewPassword(password);
                }
                catch
                {
                    status = MembershipCreateStatus.InvalidPassword;
                    return null;
                }

                // One timestamp is both the salt and the stored CreationDate; verification
                // re-derives the salt from CreationDate, so changing that date later would make
                // the stored hash unmatchable.
                DateTime creationDate = DateTime.UtcNow;

                byte[] passwordHash = GetPasswordHash(password, creationDate);

                User newUser = new User
                    {
                        Name = userName,
                        PasswordHash = passwordHash,
                        Email = email,
                        PasswordQuestion = passwordQuestion,
                        PasswordAnswer = passwordAnswer,
                        IsApproved = isApproved,
                        Roles = new string[] {},
                        CreationDate = creationDate,
                        LastPasswordChangedDate = DateTime.UtcNow
                    };

                users.Add(newUser);

                XmlSerializerUtility.SafeSave(users, Settings.VirtualFilePath);

                status = MembershipCreateStatus.Success;

                return ConvertUser(newUser);
            }
        }

        public override bool DeleteUser(string userName, bool deleteAllRelatedData)
        {
            lock (users)
            {
                User user = users.TryGetValue(userName);

                if (user == null)
                    return false;

                users.Remove(user);

                XmlSerializerUtility.SafeSave(users, Settings.VirtualFilePath);

                return true;
            }
        }

        /// <summary>
        /// Removes every user and writes the empty collection to the file.
        /// </summary>
        public void Reset()
        {
            lock (users)
            {
                users.Clear();

                XmlSerializerUtility.SafeSave(users, Settings.VirtualFilePath);
            }
        }

        /// <summary>
        /// Matches the whole address ignoring case, not a pattern; a null address matches users
        /// with no email.
        /// </summary>
        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            return FindUsers(u => string.Equals(u.Email, emailToMatch, StringComparison.InvariantCultureIgnoreCase), pageIndex,
                             pageSize, out totalRecords);
        }

        public override MembershipUserCollection FindUsersByName(string userNameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            return FindUsers(u => string.Equals(u.Name, userNameToMatch, StringComparison.InvariantCultureIgnoreCase), pageIndex, pageSize,
                             out totalRecords);
        }

        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            return FindUsers(null, pageIndex, pageSize, out totalRecords);
        }

        public override MembershipUser GetUser(string userName, bool userIsOnline)
        {
            lock (users)
            {
                User user = users.TryGetValue(userName);

                return user == null ? null : ConvertUser(user);
            }
        }

        /// <summary>
        /// ConvertUser passes the user name as the provider key, so this casts the key back to a
        /// string and looks the name up; a key of any other type throws InvalidCastException.
        /// </summary>
        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            return GetUser((string)providerUserKey, userIsOnline);
        }

        /// <summary>
        /// When several users share the address, compared ignoring case, the first in collection
        /// order wins.
        /// </summary>
        public override string GetUserNameByEmail(string email)
        {
            lock (users)
            {
                User user = users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.InvariantCultureIgnoreCase));

                return user == null ? null : user.Name;
            }
        }

        /// <summary>
        /// Resetting the window start to MinValue makes the next failed login open a new attempt
        /// window.
        /// </summary>
        public override bool UnlockUser(string userName)
        {
            lock (users)
            {
                User user = users.TryGetValue(userName);

                if (user == null)
                    return false;

                user.IsLockedOut = false;
                user.PasswordAttemptWindowStartTime = DateTime.MinValue;
                user.InvalidPasswordAttempts = 0;

                XmlSerializerUtility.SafeSave(users, Settings.VirtualFilePath);

                return true;
            }
        }

        /// <summary>
        /// The user must already exist. Only comment, email, approval, lockout, question and
        /// display name are copied; password, roles and dates stay as stored. The display name is
        /// taken only when the passed object implements IDisplayNameUser.
        /// </summary>
        public override void UpdateUser(MembershipUser user)
        {
            lock (users)
            {
                User userEntry = users.TryGetValue(user.UserName).AssertNonNull();

                userEntry.Comment = user.Comment;
                userEntry.Email = user.Email;
                userEntry.IsApproved = user.IsApproved;
                userEntry.IsLockedOut = user.IsLockedOut;
                userEntry.PasswordQuestion = user.PasswordQuestion;
                userEntry.DisplayName = user.As<IDisplayNameUser>().SafeNav(u => u.UserDisplayName);

                XmlSerializerUtility.SafeSave(users, Settings.VirtualFilePath);
            }
        }

        /// <summary>
        /// Locked-out users and wrong passwords get false without counting as failed attempts.
        /// </summary>
        public override bool ChangePasswordQuestionAndAnswer(string userName, string password, string newPasswordQuestion, string newPasswordAnswer)
        {
            lock (users)
            {
                User user = users.TryGetValue(userName).AssertNonNull();

                if (!ValidatePasswordForChange(user, password))
                    return false;

                user.PasswordQuestion = newPasswordQuestion;
                user.PasswordAnswer = newPasswordAnswer;

                XmlSerializerUtility.SafeSave(users, Settings.VirtualFilePath);

                return true;
            }
        }

        /// <summary>
        /// Throws ArgumentException at the first rule broken: length (skipped when
        /// MinRequiredPasswordLength is 0), then the count of characters that are neither letters
        /// nor digits, then the regular expression if one is set. E.g. "pass!word" with a minimum
        /// length of 8 and one required non-alphanumeric passes the first two checks. A null
        /// password passes only when no length, symbol count or expression is required.
        /// </summary>
        private void ValidateNewPassword(string newPassword)
        {
            if (MinRequiredPasswordLength != 0 && (newPassword == null || newPassword.Length < MinRequiredPasswordLength))
                throw new ArgumentException("Password too short");

            int nonAlphanumericCharacterCount = 0;

            if (newPassword != null)
                foreach (char c in newPassword)
                    if (!char.IsLetterOrDigit(c))
                        ++nonAlphanumericCharacterCount;

            if (nonAlphanumericCharacterCount < MinRequiredNonAlphanumericCharacters)
                throw new ArgumentException("Password does not contain enough non-alphanumeric characters");

            if (!string.IsNullOrEmpty(PasswordStrengthRegularExpression))
                if (newPassword == null || !System.Text.RegularExpressions.Regex.IsMatch(newPassword, PasswordStrengthRegularExpression))
                    throw new ArgumentException("Password does not match the strength required");
        }

        /// <summary>
        /// Unknown or locked-out users fail without any record being changed.
        /// </summary>
        public override bool ValidateUser(string userName, string password)
        {
            lock (users)
            {
                User user = users.TryGetValue(userName);

                if (user == null || user.IsLockedOut)
                    return false;

                bool isValid = IsPasswordValid(password, user.CreationDate, user.PasswordHash);

                DateTime now = DateTime.UtcNow;

                if (!isValid)
                {
                    // The counter restarts when this failure comes more than PasswordAttemptWindow
                    // minutes after the window began; after a reset the start is MinValue, so the
                    // first failure always opens a new window. With a window of 0 the counter
                    // clears only on success or unlock.
                    if (PasswordAttemptWindow > 0 && now - user.PasswordAttemptWindowStartTime > TimeSpan.FromMinutes(PasswordAttemptWindow))
                    {
                        user.PasswordAttemptWindowStartTime = now;
                        user.InvalidPasswordAttempts = 0;
                    }

                    // With MaxInvalidPasswordAttempts 5, the fifth failure counted in the current
                    // window sets IsLockedOut; a maximum of 0 disables lockout.
                    if (MaxInvalidPasswordAttempts > 0)
                        if (++user.InvalidPasswordAttempts >= MaxInvalidPasswordAttempts)
                            user.IsLockedOut = true;
                }
                else
                {
                    user.LastActivityDate = DateTime.UtcNow;
                    user.LastLoginDate = DateTime.UtcNow;

                    user.PasswordAttemptWindowStartTime = DateTime.MinValue;
                    user.InvalidPasswordAttempts = 0;

                    // A stored hash of another length, such as the 20- and 32-byte forms
                    // IsPasswordValid accepts, is replaced by the 64-byte form now that the plain
                    // password is known to be correct.
                    if (user.PasswordHash.Length != 512 / 8)
                        user.PasswordHash = GetPasswordHash(password, user.CreationDate);
                }

                // Saved on failure as well, so attempt counters and lockout persist in the file.
                XmlSerializerUtility.SafeSave(users, Settings.VirtualFilePath);

                return isValid;
            }
        }

        /// <summary>
        /// totalRecords counts every match before paging. pageIndex is zero-based, so pageIndex 2
        /// with pageSize 10 skips 20 matches and returns at most the next 10.
        /// </summary>
        private MembershipUserCollection FindUsers(System.Func<User, bool> predicate, int pageIndex, int pageSize, out int totalRecords)
        {
            lock (users)
            {
                var query = (IEnumerable<User>)users;

                if (predicate != null)
                    query = query.Where(predicate);

                totalRecords = query.Count();

                var membershipUsers = new MembershipUserCollection();

                query.Skip(pageIndex * pageSize).Take(pageSize).Select(u => ConvertUser(u)).ForEach(u => membershipUsers.Add(u));

                return membershipUsers;
            }
        }

        public string[] GetRolesForUser(string userName, bool useCache)
        {
            lock (users)
            {
                User user = users.TryGetValue(userName);

                if (user == null || user.Roles == null)
                    return new string[] {};

                // ToArray hands back a copy, so callers cannot alter the stored roles.
                return user.Roles.ToArray();
            }
        }

        /// <summary>
        /// The role's users whose name is the one to match, as FindUsersByName matches names.
        /// </summary>
        public string[] FindUsersInRole(string roleName, string userNameToMatch)
        {
            return GetUsersInRole(roleName).Where(n => string.Equals(n, userNameToMatch, StringComparison.InvariantCultureIgnoreCase)).ToArray();
        }

        public string[] GetUsersInRole(string roleName)
        {
            lock (users)
            {
                var roledUsers = new List<string>();

                // Role names compare ignoring case.
                foreach (User user in users)
                    if (user.Roles != null && user.Roles.Contains(roleName, StringComparer.InvariantCultureIgnoreCase))
                        roledUsers.Add(user.Name);

                return roledUsers.ToArray();
            }
        }

        public void AddUsersToRoles(string[] userNames, string[] roleNames)
        {
            lock (users)
            {
                // New role names are appended and duplicates removed ignoring case, keeping the
                // first spelling met; a user with no roles takes a copy of the list as given.
                // Unknown user names are skipped, and the file is saved even when nothing changed.
                if (roleNames != null && roleNames.Length > 0)
                    foreach (string userName in userNames)
                    {
                        User user = users.TryGetValue(userName);

                        if (user != null)
                            if (user.Roles != null)
                                user.Roles = user.Roles.Concat(roleNames).Distinct(StringComparer.InvariantCultureIgnoreCase).ToArray();
                            else
                                user.Roles = roleNames.ToArray();
                    }

                XmlSerializerUtility.SafeSave(users, Settings.VirtualFilePath);
            }
        }

        public void RemoveUsersFromRoles(string[] userNames, string[] roleNames)
        {
            lock (users)
            {
                foreach (string userName in userNames)
                {
                    User user = users.TryGetValue(userName);

                    // Removes each listed role ignoring case; users that are unknown or have no
                    // roles are skipped.
                    if (user != null && user.Roles != null)
                        user.Roles = user.Roles.Where(rn => !roleNames.Contains(rn, StringComparer.InvariantCultureIgnoreCase)).ToArray();
                }

                XmlSerializerUtility.SafeSave(users, Settings.VirtualFilePath);
            }
        }

        private MembershipUser ConvertUser(User user)
        {
            // The user name fills both the name and the provider key, which GetUser(object) relies
            // on.
            return new DisplayNameMembershipUser(Name, user.Name, user.Name, user.Email, user.PasswordQuestion, user.Comment, user.IsApproved, user.IsLockedOut, user.CreationDate, user.LastLoginDate, user.LastActivityDate, user.LastPasswordChangedDate, user.LastLockoutDate, user.DisplayName);
        }

        /// <summary>
        /// Unlike ValidateUser, this check updates no counters or dates.
        /// </summary>
        private static bool ValidatePasswordForChange(User user, string password)
        {
            if (user.IsLockedOut)
                return false;

            if (!IsPasswordValid(password, user.CreationDate, user.PasswordHash))
                return false;

            return true;
        }

        /// <summary>
        /// 512 bits give a 64-byte hash, derived with 60 * 1024 = 61440 iterations.
        /// </summary>
        private static byte[] GetPasswordHash(string password, DateTime creationDateAsSalt)
        {
            const int KeySize = 512 / 8;

            return DeriveBytes(password, creationDateAsSalt, KeySize, (60 * 1024));
        }

        private static byte[] DeriveBytes(string password, DateTime creationDateAsSalt, int byteCount, int iterationCount)
        {
            // The 8-byte tick count is the whole salt, meeting the 8-byte minimum
            // Rfc2898DeriveBytes requires; its byte order is the machine's, as with BitConverter,
            // and this constructor derives with HMAC-SHA1.
            byte[] salt = BitConverter.GetBytes(creationDateAsSalt.Ticks);
            using (var deriveBytes = new System.Security.Cryptography.Rfc2898DeriveBytes(password, salt, iterationCount))
                return deriveBytes.GetBytes(byteCount);
        }

        /// <summary>
        /// The stored hash's length chooses how to derive the candidate. 20 bytes means an unsalted
        /// hash from the algorithm named "SHA" over the password's bytes in the system default
        /// encoding, 32 bytes means 1000 PBKDF2 iterations, and any other length the current
        /// 64-byte scheme. A null or empty stored hash or a null password fails outright.
        /// </summary>
        private static bool IsPasswordValid(string password, DateTime creationDateAsSalt, byte[] passwordHash)
        {
            if (passwordHash == null || passwordHash.Length == 0 || password == null)
                return false;

            byte[] deriveBytesHash = null;

            if (passwordHash.Length == 20)
            {
                byte[] passwordBytes = System.Text.Encoding.Default.GetBytes(password);
                System.Security.Cryptography.HashAlgorithm hashAlgorithm = System.Security.Cryptography.HashAlgorithm.Create("SHA").AssertNonNull();
                deriveBytesHash = hashAlgorithm.ComputeHash(passwordBytes);
            }
            else if (passwordHash.Length == 32)
                deriveBytesHash = DeriveBytes(password, creationDateAsSalt, 32, 1000);
            else
                deriveBytesHash = GetPasswordHash(password, creationDateAsSalt);

            return passwordHash.EqualsConstantTime(deriveBytesHash);
        }
    }
}
