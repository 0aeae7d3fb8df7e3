/*
 * Named user record with membership-style dates, approval and lockout flags, password attempt
 * tracking, password question, answer and hash, a display name and role names; UserCollection keys
 * it by Name.
 */
using System;

namespace Evdevo.BrisaRa {
  public class User : INamedItem {
    public string Comment { get; set; }

    public DateTime CreationDate { get; set; }

    public string Email { get; set; }

    public bool IsApproved { get; set; }

    public bool IsLockedOut { get; set; }

    public DateTime LastActivityDate { get; set; }

    public DateTime LastLockoutDate { get; set; }

    public DateTime LastLoginDate { get; set; }

    public DateTime LastPasswordChangedDate { get; set; }

    public DateTime PasswordAttemptWindowStartTime { get; set; }

    public Int32 InvalidPasswordAttempts { get; set; }

    public String PasswordQuestion { get; set; }

    public String PasswordAnswer { get; set; }

    public String Name { get; set; }

    public String DisplayName { get; set; }

    public Byte[] PasswordHash { get; set; }

    /// <summary>
    /// Left null unless set, as with every reference-typed property here.
    /// </summary>
    public String[] Roles { get; set; }
  }
}
