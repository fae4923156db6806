using System;
using System.Collections.Generic;

namespace TORRELIO.Common
{
    /// <summary>
    /// Creates equality comparers for <typeparamref name="T"/>.
    /// </summary>
    public static class Equality<T>
    {
        /// <summary>
        /// Creates a comparer that treats two items as equal when their keys are equal, by the
        /// default comparer of the key type.
        /// </summary>
        public static IEqualityComparer<T> CreateComparer<TKey>(Func<T, TKey> keySelector)
        {
            if (keySelector == null)
                throw new ArgumentNullException(nameof(keySelector));

            return new KeyComparer<TKey>(keySelector);
        }

        private sealed class KeyComparer<TKey> : IEqualityComparer<T>
        {
            private readonly Func<T, TKey> keySelector;

            public KeyComparer(Func<T, TKey> keySelector)
            {
                this.keySelector = keySelector;
            }

            public bool Equals(T x, T y)
            {
                if (x == null || y == null)
                    return x == null && y == null;

                return EqualityComparer<TKey>.Default.Equals(keySelector(x), keySelector(y));
            }

            public int GetHashCode(T obj)
            {
                if (obj == null)
                    return 0;

                var key = keySelector(obj);
                return key == null ? 0 : EqualityComparer<TKey>.Default.GetHashCode(key);
            }
        }
    }
}
