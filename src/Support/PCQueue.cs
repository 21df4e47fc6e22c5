/*
 * Bounded queue with one background worker started by the constructor. Producers add items under a
 * lock on the item queue: Enqueue blocks while it is full, and TryEnqueue gives false instead. The
 * worker takes items one at a time and calls onDequeued outside the lock. Monitor.PulseAll after
 * each change wakes both waiting producers and the waiting worker. Dispose drops what is still
 * queued, stops the worker and makes later adds fail.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A bounded producer/consumer queue. One worker thread hands the items to onDequeued, one at
    /// a time and in order.
    /// </summary>
    public class PCQueue<T> : IDisposable
    {
        public Action<T>			onDequeued;

        private readonly Queue<T>	_items = new Queue<T>();
        private readonly int		_capacity;
        private bool			_disposed;

        public PCQueue(string name, ThreadPriority priority, int capacity)
        {
            _capacity = capacity;
            // A background thread does not keep the process alive once the foreground threads end.
            Thread	Worker = new Thread(run) { Name = name, Priority = priority, IsBackground = true };
            Worker.Start();
        }

        /// <summary>
        /// Waits while the queue is full.
        /// </summary>
        public void Enqueue(T item)
        {
            lock (_items)
            {
                // With a capacity of zero or less this waits until Dispose, after which add
                // refuses the item.
                while (_items.Count >= _capacity && !_disposed)
                    Monitor.Wait(_items);
                add(item);
            }
        }

        public bool TryEnqueue(T item)
        {
            lock (_items)
                return _items.Count < _capacity && add(item);
        }

        private bool add(T item)
        {
            if (_disposed)
                return false;
            _items.Enqueue(item);
            Monitor.PulseAll(_items);
            return true;
        }

        public void Clear()
        {
            lock (_items)
            {
                _items.Clear();
                Monitor.PulseAll(_items);
            }
        }

        public void Dispose()
        {
            lock (_items)
            {
                _disposed = true;
                _items.Clear();
                Monitor.PulseAll(_items);
            }
        }

        private void run()
        {
            while (true)
            {
                T	Item;
                lock (_items)
                {
                    while (_items.Count == 0 && !_disposed)
                        Monitor.Wait(_items);
                    // Dispose clears the queue, so once it has run no queued item is delivered,
                    // even one added just before.
                    if (_disposed)
                        return;
                    Item = _items.Dequeue();
                    // Wakes a producer waiting in Enqueue, now that there is room.
                    Monitor.PulseAll(_items);
                }

                try
                {
                    // Called outside the lock, so a slow handler does not block producers. The
                    // field is read for each item, so a handler set after construction is still
                    // used.
                    onDequeued?.Invoke(Item);
                }
                catch (Exception)
                {
                    // One failed item does not stop the items behind it.
                }
            }
        }
    }
}
