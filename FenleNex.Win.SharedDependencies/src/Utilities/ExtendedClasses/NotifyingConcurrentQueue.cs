using System;
using System.Collections.Concurrent;

namespace FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses
{
    public delegate void ItemEnqueuedEventHandler(object sender);

    /// <summary>
    /// A thread-safe queue that tells its listener each time an item is added. The event is raised
    /// on the thread that enqueued, after the item is in the queue.
    /// </summary>
    public class NotifyingConcurrentQueue<T>
    {
        private readonly ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();

        public event ItemEnqueuedEventHandler ItemEnqueued;

        public int Count => _queue.Count;

        public void Enqueue(T item)
        {
            _queue.Enqueue(item);
            ItemEnqueued?.Invoke(this);
        }

        public bool TryDequeue(out T item)
        {
            return _queue.TryDequeue(out item);
        }
    }
}
