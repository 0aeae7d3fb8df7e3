/*
 * Combinable flags for a command's state, where None means no flag is set.
 */
using System;

namespace Evdevo.BrisaRa
{
  [Flags]
  public enum CommandState
  {
    None = 0,

    Available = 1,

    Selected = 2,

    Invisible = 4,
  }
}
