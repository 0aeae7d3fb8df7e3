/*
 * Single-method contract for an object that can be reset.
 */
namespace Evdevo.BrisaRa {
  public interface IResettable {
    void Reset();
  }
}
