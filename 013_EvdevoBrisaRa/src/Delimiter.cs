/*
 * Enum of separator choices; None is first, so it is the default zero value.
 */
namespace Evdevo.BrisaRa {
  public enum Delimiter {
    None,
    LineBreak,
    Comma,
    Tab
  }
}
