/*
 * Event arguments carrying a value's old and new states, set by the constructor.
 */
using System;

namespace Web.Common
{
    public class ValueChangedEvent<T> : EventArgs
    {
        public ValueChangedEvent(T oldValue, T newValue)
        {
            this.Old = oldValue;
            this.New = newValue;
        }

        public T Old { get; private set; }

        public T New { get; private set; }
    }
}
