/*
 * Possible states of a loaded extension runtime.
 */
namespace Evdevo.BrisaRa
{
  public enum ExtensionRuntimeStatus
  {
    Active,
    LoadError,
    IncorrectVersion,
    Disabled
  }
}
