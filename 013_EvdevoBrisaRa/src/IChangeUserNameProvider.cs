/*
 * Contract for renaming a user from an old name to a new one, returning a bool.
 */
using Evdevo.BrisaRa;

namespace Evdevo.BrisaRa {
  public interface IChangeUserNameProvider {
    bool ChangeUserName(string oldUserName, string newUserName);
  }
}
