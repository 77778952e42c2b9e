using System;
using System.Collections.Generic;

namespace TELTATRA.BusinessCore.Helpers
{
    /// <summary>
    /// A value that several threads read and update.
    /// </summary>
    public interface IConcurrent<T>
    {
        T Value { get; }

        /// <summary>
        /// Replaces the value with <paramref name="update"/>(current value); false when that
        /// leaves it unchanged.
        /// </summary>
        bool TryUpdate(Func<T, T> update);
    }

    public class Concurrent<T> : IConcurrent<T>
    {
        private readonly object _sync = new();
        private T _value;

        public Concurrent(T value)
        {
            _value = value;
        }

        public T Value
        {
            get { lock (_sync) return _value; }
        }

        public bool TryUpdate(Func<T, T> update)
        {
            lock (_sync)
            {
                var next = update(_value);
                if (EqualityComparer<T>.Default.Equals(next, _value))
                    return false;
                _value = next;
                return true;
            }
        }
    }
}
