/*
 * Event arguments wrapping a single value fixed by the constructor.
 */
using System;

namespace Web.Common
{
    public class ValueEventArgs<T> : EventArgs
    {
        public ValueEventArgs(T value)
        {
            this.Value = value;
        }

        public T Value { get; private set; }
    }
}
