using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// A KeyedCollection that can look an item up without throwing, and keep its items sorted by
    /// the comparer it was given.
    /// </summary>
    public abstract class KeyedCollectionEx<TKey, TItem> : KeyedCollection<TKey, TItem>
    {
        readonly IComparer<TItem> itemComparer;

        protected KeyedCollectionEx() { }

        protected KeyedCollectionEx(IEqualityComparer<TKey> keyComparer) : base(keyComparer) { }

        protected KeyedCollectionEx(IComparer<TItem> itemComparer)
        {
            this.itemComparer = itemComparer;
        }

        /// <summary>
        /// The item with the key, or the default when there is none.
        /// </summary>
        public TItem TryGetValue(TKey key)
        {
            if (this.Dictionary != null)
            {
                TItem item;
                return this.Dictionary.TryGetValue(key, out item) ? item : default(TItem);
            }

            foreach (var item in this)
                if (this.Comparer.Equals(this.GetKeyForItem(item), key))
                    return item;

            return default(TItem);
        }

        /// <summary>
        /// Inserts the item where the comparer puts it among items already sorted.
        /// </summary>
        public void AddSorted(TItem item)
        {
            var comparer = this.itemComparer ?? Comparer<TItem>.Default;
            int index = 0;

            while (index < this.Count && comparer.Compare(this[index], item) <= 0)
                index++;

            this.Insert(index, item);
        }

        public void Sort()
        {
            var items = new List<TItem>(this);
            items.Sort(this.itemComparer ?? Comparer<TItem>.Default);
            this.Clear();

            foreach (var item in items)
                this.Add(item);
        }
    }
}
