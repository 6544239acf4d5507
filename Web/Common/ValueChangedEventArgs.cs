/*
 * Event arguments with a value's old and new states, read-only after construction.
 */
using System;

namespace Web.Common
{
    public class ValueChangedEventArgs<T> : EventArgs
    {
        public ValueChangedEventArgs(T oldValue, T newValue)
        {
            this.Old = oldValue;
            this.New = newValue;
        }

        public T Old { get; }

        public T New { get; }
    }
}
