/*
 * A single method for objects that refresh their user interface on request.
 */
namespace Evdevo.BrisaRa
{
  public interface IUpdateUserInterface
  {
    void UpdateUserInterface();
  }
}
