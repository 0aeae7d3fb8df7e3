/*
 * Stores directory paths under settings keys and raises DirectoryPathsChanged when they change.
 */
using System;

namespace Evdevo.BrisaRa
{
  public interface IDirectoryProvider
  {
    void SetDirectoryPath(string settingsKey, string path);
    string GetDirectoryPath(string settingsKey);
    event EventHandler<EventArgs> DirectoryPathsChanged;
  }
}
