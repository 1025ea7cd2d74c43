using System;

namespace Efk.Common.Wpf
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }

    public delegate void EventHandlerT<T>(object sender, EventArgs<T> e);
}
