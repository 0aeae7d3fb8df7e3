/*
 * Contract for controls that refresh and save data, with restart flag.
 */
namespace Evdevo.BrisaRa
{
  public interface IAdministrationDataControl
  {
    void Refresh();

    void Save(ref bool causedRestart);
  }
}
