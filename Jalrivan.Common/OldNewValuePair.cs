/*
 * Holds a before value and an after value of one type; each stays default until it is set.
 */
namespace Jalrivan.Common
{
    public class OldNewValuePair<T>
    {
        public T Old { get; set; }
        public T New { get; set; }
    }
}
