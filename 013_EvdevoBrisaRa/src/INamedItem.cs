/*
 * Contract for an item with a settable Name, which NamedItemKeyedCollection uses as the key.
 */
using System;

namespace Evdevo.BrisaRa {
  public interface INamedItem {
    String Name { get; set; }
  }
}
