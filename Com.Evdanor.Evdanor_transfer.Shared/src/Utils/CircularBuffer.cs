/*
 * Keeps the last max items added in a fixed array that wraps around, overwriting the oldest item
 * once the buffer is full. Enumeration yields items newest first. One private lock guards Add,
 * Clear, Count and the whole enumeration.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Com.Evdanor.Evdanor_transfer.Utils
{
    /// <summary>
    /// Create a circular buffer of chosen size.
    /// You have to browse it with IEnumerable
    /// </summary>
    /// <typeparam name="T">Buffer type</typeparam>
    public class CircularBuffer<T> : IEnumerable<T>
    {
        public CircularBuffer(int max)
        {
            _count = 0;
            _size = max;
            _locker = new object();
            _pos = 0;
            _values = new T[_size];
        }

        /// <summary>
        /// This returns the slot to write and moves the next slot forward. With size 3, adding a,
        /// b, c, d writes to slots 0, 1, 2, 0, and leaves _pos at 1 and _count at 3.
        /// </summary>
        private int GetNextPos()
        {
            int ret = _pos;
            // A max of 0 makes this modulo throw DivideByZeroException.
            _pos = (_pos + 1) % _size;
            _count = Math.Min(_count + 1, _size);
            return ret;
        }

        public void Add(T elem)
        {
            lock (_locker)
            {
                int pos = GetNextPos();
                _values[pos] = elem;
            }
        }

        public void Clear()
        {
            lock (_locker)
            {
                // Old items stay in the array until they are overwritten; only the indices are
                // reset.
                _pos = 0;
                _count = 0;
            }
        }

        public int Count { get { lock (_locker) { return _count; } } }

        public IEnumerator<T> GetEnumerator()
        {
            // An iterator keeps the lock across each yield until the enumeration ends or is
            // disposed, so Add and Clear on other threads wait for it.
            lock (_locker)
            {
                for (int i = 1; i <= _count; i++)
                {
                    //-1 since pos indicate where will be the next added element
                    int position = (_pos - i + _size) % _size;
                    // Continuing the example, i = 1, 2, 3 read slots 0, 2, 1 and yield d, c, b.
                    yield return _values[position];
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #region Fields
        private readonly int _size;
        private readonly object _locker;
        private int _count;
        private int _pos;
        private readonly T[] _values;
        #endregion
    }
}
