/*
 * Raises an EventArgs<T> event from its value.
 */
using System;

namespace BRADAZA.EventHandling
{
    public static class EventHandlerExtensions
    {
        public static void Raise<T>(this EventHandler<EventArgs<T>> handler, object sender, T data)
        {
            handler?.Invoke(sender, new EventArgs<T>(data));
        }
    }
}
