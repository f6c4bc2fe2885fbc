using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses
{
    /// <summary>
    /// An observable collection that may be changed from any thread. Changes are made under a lock,
    /// and the change events are raised on the context the collection was made on (the UI thread
    /// when it was made there), so bound lists are only told about changes on their own thread.
    /// </summary>
    public class AsyncObservableCollection<T> : ObservableCollection<T>
    {
        private readonly SynchronizationContext _synchronizationContext = SynchronizationContext.Current;
        private readonly object _lock = new object();

        public AsyncObservableCollection()
        {
        }

        public AsyncObservableCollection(IEnumerable<T> list) : base(list)
        {
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            RaiseOnContext(() => base.OnCollectionChanged(e));
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            RaiseOnContext(() => base.OnPropertyChanged(e));
        }

        private void RaiseOnContext(Action raise)
        {
            if (_synchronizationContext == null || SynchronizationContext.Current == _synchronizationContext)
            {
                raise();
            }
            else
            {
                // Send waits for the handlers, so the collection does not change again before they
                // have seen this change.
                _synchronizationContext.Send(_ => raise(), null);
            }
        }

        protected override void InsertItem(int index, T item)
        {
            lock (_lock)
            {
                base.InsertItem(index, item);
            }
        }

        protected override void RemoveItem(int index)
        {
            lock (_lock)
            {
                base.RemoveItem(index);
            }
        }

        protected override void SetItem(int index, T item)
        {
            lock (_lock)
            {
                base.SetItem(index, item);
            }
        }

        protected override void MoveItem(int oldIndex, int newIndex)
        {
            lock (_lock)
            {
                base.MoveItem(oldIndex, newIndex);
            }
        }

        protected override void ClearItems()
        {
            lock (_lock)
            {
                base.ClearItems();
            }
        }

        public void AddRange(IEnumerable<T> items)
        {
            lock (_lock)
            {
                foreach (var item in items.ToList())
                {
                    Add(item);
                }
            }
        }

        public void InsertRange(int index, IEnumerable<T> items)
        {
            lock (_lock)
            {
                foreach (var item in items.ToList())
                {
                    Insert(index++, item);
                }
            }
        }

        /// <summary>
        /// Removes every item that matches; returns how many were removed.
        /// </summary>
        public int RemoveWhere(Func<T, bool> predicate)
        {
            lock (_lock)
            {
                var itemsToRemove = this.Where(predicate).ToList();
                foreach (var item in itemsToRemove)
                {
                    Remove(item);
                }

                return itemsToRemove.Count;
            }
        }

        /// <summary>
        /// Replaces the items from index on with the given items, one for one; items past the end
        /// are added.
        /// </summary>
        public void ReplaceRange(int index, IEnumerable<T> items)
        {
            lock (_lock)
            {
                foreach (var item in items.ToList())
                {
                    if (index < Count)
                    {
                        this[index++] = item;
                    }
                    else
                    {
                        Add(item);
                        index++;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the whole content with the given items.
        /// </summary>
        public void ReplaceAll(IEnumerable<T> items)
        {
            lock (_lock)
            {
                var newItems = items.ToList();
                Clear();
                foreach (var item in newItems)
                {
                    Add(item);
                }
            }
        }
    }
}
