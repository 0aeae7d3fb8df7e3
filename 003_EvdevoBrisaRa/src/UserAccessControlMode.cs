/*
 * Lists four User Account Control states: not capable, disabled or standard user, elevated, and
 * not elevated.
 */
namespace Evdevo.BrisaRa
{
  public enum UserAccessControlMode
  {
    NotCapable,
    DisabledOrStandardUser,
    EnabledAndElevated,
    EnabledAndNotElevated,
  }
}
