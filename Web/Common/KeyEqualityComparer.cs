/*
 * Compares objects only by the key a selector extracts, so hashed collections and LINQ set
 * operations can treat items with equal keys as equal.
 */
using System;
using System.Collections.Generic;

namespace Web.Common
{
    public class KeyEqualityComparer<T, TKey> : IEqualityComparer<T>
    {
        private readonly Func<T, TKey> keySelector;

        public KeyEqualityComparer(Func<T ,TKey> keySelector)
        {
            this.keySelector = keySelector;
        }

        public bool Equals(T x, T y)
        {
            // Resolves to the static object.Equals, which treats two null keys as equal.
            return Equals(keySelector(x), keySelector(y));
        }

        public int GetHashCode(T obj)
        {
            var key = keySelector(obj);
            // A null key hashes to 0, so it is consistent with null keys comparing equal.
            return key == null ? 0 : key.GetHashCode();
        }
    }
}
