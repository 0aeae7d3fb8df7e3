/*
 * Serializable INamedItem that keeps an OriginalName next to its current Name.
 */
using System;

namespace Evdevo.BrisaRa {
  [Serializable]
  public class GridNamedItem : INamedItem {
    public string OriginalName { get; set; }

    public string Name { get; set; }
  }
}
