/*
 * Enum of test outcomes; Incomplete is first, so it is the default zero value.
 */
namespace Evdevo.BrisaRa {
  public enum TestResult {
    Incomplete,
    Error,
    Passed,
    Warning,
    Failed
  }
}
