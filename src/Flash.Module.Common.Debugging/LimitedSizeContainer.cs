using System;
using System.Collections.Generic;
using System.Linq;

namespace Flash.Module.Common.Debugging
{
    /// <summary>
    /// Store a limited number of T
    /// When number of item exceed Max, the oldest item is removed from Queue
    /// </summary>
    public sealed class LimitedSizeContainer<T>
    {
        private readonly Queue<T> _items = new();

        private readonly int _maxSize;
        
        private readonly object _sync = new();

        public LimitedSizeContainer(int maxSize)
        {
            // Zero is accepted: each Add then enqueues and immediately dequeues, so the container
            // always stays empty.
            if (maxSize < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxSize), "Value cannot be less than 0.");
            }

            _maxSize = maxSize;
        }

        public int Count
        {
            get
            {
                lock (_sync)
                {
                    return _items.Count;
                }
            }
        }

        public void Add(T item)
        {
            lock (_sync)
            {
                _items.Enqueue(item);

                // When exceed the limit, dequeue the oldest item.
                if (_items.Count > _maxSize)
                {
                    _items.Dequeue();
                }
            }
        }

        public IReadOnlyList<T> GetAllItems()
        {
            lock (_sync)
            {
                // Returns a copy taken under the lock, so callers can enumerate it while other
                // threads keep adding.
                return _items.ToList();
            }
        }
    }
}
