/*
 * Keyed collection of INamedItem values whose key is Name, with an invariant-culture,
 * case-ignoring comparer given to the base; AlertNameChanging hands the item and its new name to
 * ChangeItemKey so lookups can follow a rename.
 */
using System;

namespace Evdevo.BrisaRa {
  public class NamedItemKeyedCollection<T> : KeyedCollectionEx<string, T> where T : INamedItem {
    public NamedItemKeyedCollection() : base(StringComparer.InvariantCultureIgnoreCase) { }

    public void AlertNameChanging(T item, string newName) { ChangeItemKey(item, newName); }

    protected override string GetKeyForItem(T item) { return item.Name; }
  }
}
