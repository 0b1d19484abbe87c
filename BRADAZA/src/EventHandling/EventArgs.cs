/*
 * Event arguments carrying one value of any type.
 */
namespace BRADAZA.EventHandling
{
    public class EventArgs<T> : System.EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
