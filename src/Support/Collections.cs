/*
 * Provides a growable, array-backed list base whose public surface is read-only: an indexer,
 * Count, capacity control and a struct enumerator. Derived types fill the protected items array
 * and count, calling GrowIfFull before adding. The four concrete collections here only fix the
 * element type. Capacity grows in powers of two and never shrinks, and Clear resets only the
 * count.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Support
{
    internal class ItemCollection : ReadOnlyListBase<ItemInfo>
    {
        public ItemCollection()
        {
        }
    }

    internal class FlagCollection : ReadOnlyListBase<FlagInfo>
    {
        public static bool Enabled = true;

        public FlagCollection()
        {
        }
    }

    internal class CacheCollection : ReadOnlyListBase<CacheEntry>
    {
        private static readonly Path2 SharedPath = new Path2();

        public CacheCollection()
        {
        }
    }

    internal class ModelCollection : ReadOnlyListBase<ModelInfo>
    {
        public ModelCollection()
        {
        }
    }

    internal abstract class ReadOnlyListBase<T> : IReadOnlyList<T> where T : class
    {
        private const int DefaultCapacity = 4;

        /// <summary>
        /// Only the first count slots can be read through the indexer and enumerator; items.Length
        /// is the capacity.
        /// </summary>
        protected T[] items;
        protected int count;

        public ReadOnlyListBase()
        {
            items = Array.Empty<T>();
        }

        public ReadOnlyListBase(int capacity)
        {
            items = new T[capacity];
        }

        public T this[int index]
        {
            get
            {
                // The unsigned cast turns a negative index into a large value, so one comparison
                // rejects both index < 0 and index >= count.
                if ((uint)index >= (uint)count)
                {
                    throw new ArgumentOutOfRangeException(Localization.StringTable.GetString417());
                }

                return items[index];
            }
        }

        public int Count
        {
            get { return count; }
        }

        public int GetCapacity()
        {
            return items.Length;
        }

        public void SetCapacity(int capacity)
        {
            // Requests at or below the current length are ignored, so capacity never shrinks.
            // Larger ones round up, for example 5 to 8 while 8 stays 8, and the live items are
            // copied across.
            if (capacity > items.Length)
            {
                capacity = (int)RoundUpToPowerOfTwo((uint)capacity);
                T[] newItems = new T[capacity];
                if (count > 0)
                {
                    Array.Copy(items, newItems, count);
                }

                items = newItems;
            }
        }

        /// <summary>
        /// Spreads the highest set bit of value - 1 into every lower bit, then adds one: for 5, 4
        /// is 0b100, becomes 0b111, and 7 + 1 gives 8. Inputs above 2^30 give 2^31, which the int
        /// cast in SetCapacity makes negative, so the array allocation throws.
        /// </summary>
        private static uint RoundUpToPowerOfTwo(uint value)
        {
            value--;
            value |= value >> 1;
            value |= value >> 2;
            value |= value >> 4;
            value |= value >> 8;
            value |= value >> 16;
            return value + 1u;
        }

        public void EnsureCapacity(int capacity)
        {
            SetCapacity(capacity);
        }

        protected void GrowIfFull()
        {
            if (count + 1 > items.Length)
            {
                // Grows from empty to 4, then doubles each time: 4, 8, 16.
                int capacity = items.Length == 0 ? DefaultCapacity : 2 * items.Length;
                SetCapacity(capacity);
            }
        }

        public virtual void Clear()
        {
            // Capacity and array contents stay as they are; only the visible count resets.
            count = 0;
        }

        /// <summary>
        /// Returning the struct lets foreach on the concrete type avoid boxing, while the two
        /// interface versions below box it.
        /// </summary>
        public ListEnumerator GetEnumerator()
        {
            return new ListEnumerator(this);
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            return new ListEnumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new ListEnumerator(this);
        }

        internal struct ListEnumerator : IEnumerator<T>
        {
            private readonly ReadOnlyListBase<T> _list;
            private int _index;
            private T _current;

            public ListEnumerator(ReadOnlyListBase<T> list)
            {
                _list = list;
                _index = 0;
                _current = default(T);
            }

            public T Current
            {
                get { return _current; }
            }

            object IEnumerator.Current
            {
                get { return _current; }
            }

            public void Dispose()
            {
            }

            public bool MoveNext()
            {
                // Count is read again on each step, so items added during enumeration are visited
                // and a Clear ends the loop at the next call.
                int listCount = _list.count;
                if ((uint)_index < (uint)listCount)
                {
                    _current = _list[_index];
                    _index++;
                    return true;
                }

                return Finish(listCount);
            }

            private bool Finish(int listCount)
            {
                // Moves the index past the end so that further MoveNext calls keep returning false
                // while count is unchanged; Current then reads default.
                _index = listCount + 1;
                _current = default(T);
                return false;
            }

            /// <summary>
            /// Rewinds to the first item so the same enumerator can be walked again.
            /// </summary>
            public void Reset()
            {
                _index = 0;
                _current = default(T);
            }
        }
    }
}
