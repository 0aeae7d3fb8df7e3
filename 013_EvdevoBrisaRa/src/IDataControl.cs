/*
 * Contract for a control that can refresh, save, and report whether saving is allowed.
 */
namespace Evdevo.BrisaRa {
  public interface IDataControl {
    void Refresh();

    void Save();

    bool IsSaveAllowed { get; }
  }
}
