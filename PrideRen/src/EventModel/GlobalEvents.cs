using System;
using PrideRen.DebugTools;

namespace PrideRen.EventModel
{
    /// <summary>
    /// Process-wide access to one event aggregator. Whichever aggregator is initialised first stays
    /// in place until Dispose.
    /// </summary>
    public static class GlobalEvents
    {
        private static readonly Type type = typeof(GlobalEvents);
        private static IEventAggregator aggregator;

        /// <summary>
        /// Check is event aggregator initiated
        /// </summary>
        public static bool IsInitiated
        {
            get { return aggregator != null; }
        }

        /// <summary>
        /// Init the event aggregator
        /// </summary>
        public static bool InternalInit(IEventAggregator eventAggregator)
        {
            // A null argument makes this return false and leave any current aggregator in place.
            if (eventAggregator.IsNull("eventAggregator", type, string.Empty))
                return false;
            // A second Init is logged at VERBOSE level and refused. Dispose must run first to swap
            // aggregators.
            if (aggregator != null)
            {
                Logs.AddFormat("GlobalEvents.Init({0}): _eventAggregator has been already initiated: {1}", eventAggregator.GetType(), aggregator.GetType());
                return false;
            }
            aggregator = eventAggregator;
            return true;
        }

        /// <summary>
        /// Gets an event of the specified type with the default topic.
        /// </summary>
        /// <typeparam name="T">The type of event to get.</typeparam>
        /// <returns>An instance of event of the specified type.</returns>
        public static T GetEvent<T>() where T : EventBase, new()
        {
            // Before Init, or after Dispose, this returns null instead of throwing.
            if (aggregator.IsNull("aggregator", type, string.Empty))
                return null;
            return aggregator.GetEvent<T>();
        }

        public static void Dispose()
        {
            aggregator = null;
        }
    }
}
