/*
 * Serializable named role with two lists of permission entries, PermissionEntries and
 * EditingPermissionEntries, both null until set.
 */
using System;
using System.Collections.Generic;
using Evdevo.BrisaRa;

namespace Evdevo.BrisaRa {
  [Serializable]
  public class GridRole : GridNamedItem {
    public List<PermissionEntry> PermissionEntries { get; set; }

    public List<PermissionEntry> EditingPermissionEntries { get; set; }
  }
}
