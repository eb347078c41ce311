/*
 * Provides a value-holding EventArgs, a progress EventArgs, a sender-typed handler delegate, and
 * EventAggregator, which hands out one shared instance per event type.
 */
using System;
using System.Collections.Generic;

namespace PrideRen.EventModel
{
    #region Public Types

    public class DataEventArgs<TData> : EventArgs
    {
        private readonly TData value_;
        public DataEventArgs(TData value)
        {
            value_ = value;
        }

        public TData Value
        {
            get { return value_; }
        }
    }

    public class EventAggregator : IEventAggregator
    {
        readonly Dictionary<Type, EventBase> events_ = new Dictionary<Type, EventBase>();

        /// <summary>
        /// Looks up by typeof(T). On the first request it creates T with new() and stores it, so
        /// later calls for the same T, from any thread, get that instance. The lock makes two
        /// concurrent first calls agree on a single instance.
        /// </summary>
        public T GetEvent<T>() where T : EventBase, new()
        {
            lock (events_)
            {
                Type key = typeof(T);

                EventBase existingEvent = null;
                if (!events_.TryGetValue(key, out existingEvent))
                {
                    T newEvent = new T();
                    events_[key] = newEvent;
                    return newEvent;
                }

                return (T)existingEvent;
            }
        }
    }

    public delegate void EventHandler<in TSender, in TArgs>(TSender sender, TArgs args) where TArgs : EventArgs;

    public class ProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Create an instance of ProgressEventArgs class.
        /// </summary>
        public ProgressEventArgs(float progress)
        {
            this.progress = progress;
        }

        public float progress { get; private set; }
    }

    #endregion
}
