namespace DraraTo.App.Views
{
    public sealed class BulkObservableCollection<T> : global::System.Collections.ObjectModel.ObservableCollection<T>
    {
        /// <summary>
        /// Incrementally syncs the collection to match <paramref name="items"/>:
        /// if <paramref name="items"/> is a pure append-only extension (the common
        /// streaming case where we only ever add new nodes to a growing tree), we
        /// simply Add() the tail — existing containers stay realized so scroll
        /// position and hover state are preserved.  Any structural change (insert
        /// in middle, sort reorder, removal) falls back to a full replace.
        /// </summary>
        public void SyncTo(global::System.Collections.Generic.IEnumerable<T> items)
        {
            var list = items as global::System.Collections.Generic.IList<T> ?? global::System.Linq.Enumerable.ToList(items);
            var isAppendOnly = list.Count >= Count;
            for (int i = 0; isAppendOnly && i < Count; i++)
            {
                if (!object.Equals(Items[i], list[i]))
                {
                    isAppendOnly = false;
                }
            }
            if (!isAppendOnly)
            {
                // The shape changed; do the single-notify replace.
                ReplaceAll(list);
                return;
            }
            // Pure suffix add: existing items untouched -> minimal UI churn.
            for (int i = Count; i < list.Count; i++)
            {
                base.Add(list[i]);
            }
        }

        /// <summary>
        /// Replaces all items and raises a single Reset notification. Use this
        /// instead of Clear()+Add() loops so the UI only re-renders once instead
        /// of once per item.
        /// </summary>
        public void ReplaceAll(global::System.Collections.Generic.IEnumerable<T> items)
        {
            CheckReentrancy();
            Items.Clear();
            foreach (var item in items)
            {
                Items.Add(item);
            }
            OnPropertyChanged(new global::System.ComponentModel.PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new global::System.ComponentModel.PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new global::System.Collections.Specialized.NotifyCollectionChangedEventArgs(
                global::System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }
    }
}
