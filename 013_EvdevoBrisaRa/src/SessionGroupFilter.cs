/*
 * Session group filter choices; AllSessionGroups is first and so the default zero value.
 */
namespace Evdevo.BrisaRa {
  public enum SessionGroupFilter {
    AllSessionGroups,
    SpecificSessionGroup,
    SupportSessionGroups,
    MeetingSessionGroups,
    AccessSessionGroups
  }
}
