/*
 * Adds static GlobalSubscribe, GlobalUnsubscribe and GlobalPublish helpers to CompositeEvent
 * types, so code can use an event without holding an instance. Each helper goes through the
 * instance that GlobalEvents returns for EventType. Every token from GlobalSubscribe is stored in
 * a PerSceneEventSystem that disposes them all when UnitySceneChangeEvent fires. The enum- and
 * string-based variants attach a predicate that is true only for args whose type equals the one
 * given at subscribe time. They also build the args for publishing from that type alone.
 */
using System;
using System.Collections.Generic;
using PrideRen.BasicEvents;
using PrideRen.EventModel;

namespace PrideRen.EventModelUtils
{
    public class OneSceneOnlyEvent<EventType, ArgsType> : CompositeEvent<ArgsType> where EventType : CompositeEvent<ArgsType>, new()
    {
        /// <summary>
        /// Static fields of a generic class exist once per constructed type, so every
        /// EventType/ArgsType pair has its own cache and instance. The enum- and string-based
        /// subclasses share their base pair's fields.
        /// </summary>
        protected static PerSceneEventSystem cache;
        protected static EventType evt;

        protected static EventType Evt
        {
            get
            {
                // Fetched on first use and then reused, so later helper calls skip GlobalEvents.
                if (evt == null)
                {
                    evt = GlobalEvents.GetEvent<EventType>();
                }
                return evt;
            }
        }
        public static void GlobalSubscribe(Action<ArgsType> action)
        {
            // The token is kept in the cache so that a scene change disposes this subscription.
            // The cache, and with it its scene-change listener, is created on the first
            // GlobalSubscribe.
            SubscriptionToken token = Evt.Subscribe(action, true);
            if (cache == null)
            {
                cache = new PerSceneEventSystem();
            }
            cache.AddToken(token);
        }

        public static void GlobalUnsubscribe(Action<ArgsType> action)
        {
            SubscriptionToken token = Evt.Unsubscribe(action);
            if (token != null)
            {
                cache.RemoveToken(token);
            }
        }

        public static void GlobalPublish(ArgsType args)
        {
            // Exceptions from publishing are logged here, so callers of GlobalPublish never see
            // them.
            try
            {
                Evt.Publish(args);
            }
            catch (Exception e)
            {
                Logs.Add(e);
            }
        }
    }

    public class OneSceneOnlyEvent<EventType> : CompositeEvent where EventType : CompositeEvent, new()
    {
        protected static PerSceneEventSystem cache;
        protected static EventType evt;

        protected static EventType Evt
        {
            get
            {
                if (evt == null)
                {
                    evt = GlobalEvents.GetEvent<EventType>();
                }
                return evt;
            }
        }
        public static void GlobalSubscribe(Action action)
        {
            SubscriptionToken token = Evt.Subscribe(action, true);
            if (cache == null)
            {
                cache = new PerSceneEventSystem();
            }
            cache.AddToken(token);
        }

        public static void GlobalUnsubscribe(Action action)
        {
            SubscriptionToken token = Evt.Unsubscribe(action);
            if (token != null)
            {
                cache.RemoveToken(token);
            }
        }

        public static void GlobalPublish()
        {
            try
            {
                Evt.Publish();
            }
            catch (Exception e)
            {
                Logs.Add(e);
            }
        }
    }

    public interface IGlobalEventArgsWithType<EnumType> where EnumType : struct, IComparable, IConvertible, IFormattable
    {
        EnumType type { get; set; }
    }

    public class OneSceneOnlyEventEnumBased<EnumType, EventType, ArgsType> : OneSceneOnlyEvent<EventType, ArgsType>
        where EnumType : struct, IConvertible, IFormattable, IComparable
        where EventType : CompositeEvent<ArgsType>, new()
        where ArgsType : IGlobalEventArgsWithType<EnumType>, new()
    {
        public static void GlobalSubscribe(Action<ArgsType> action, EnumType type)
        {
            // The predicate is true only when the published args' type equals the type captured
            // here. For example, a subscription made with ApplicationFocus gives false for args
            // built from ApplicationQuit.
            SubscriptionToken token = Evt.Subscribe(action, ThreadOption.PublisherThread, true, (args) => args.type.Equals(type));
            if (cache == null)
            {
                cache = new PerSceneEventSystem();
            }
            cache.AddToken(token);
        }

        public static void GlobalPublish(EnumType type)
        {
            // ArgsType needs new() so the args can be built from the type alone. Going through
            // GlobalPublish(args) keeps the exception logging.
            ArgsType args = new ArgsType();
            args.type = type;
            GlobalPublish(args);
        }
    }

    public class GlobalEventArgsWithString
    {
        public string type;
    }

    public class OneSceneOnlyEventStringBased<EventType, ArgsType> : OneSceneOnlyEvent<EventType, ArgsType>
            where EventType : CompositeEvent<ArgsType>, new()
            where ArgsType : GlobalEventArgsWithString, new()
    {
        public static void GlobalSubscribe(Action<ArgsType> action, string type)
        {
            // Strings compare with ==, which is ordinal value equality, so "a" matches "a" but not
            // "A", and a null type matches only args whose type is null.
            SubscriptionToken token = Evt.Subscribe(action, ThreadOption.PublisherThread, true, (args) => args.type == type);
            if (cache == null)
            {
                cache = new PerSceneEventSystem();
            }
            cache.AddToken(token);
        }

        public static void GlobalPublish(string type)
        {
            ArgsType args = new ArgsType();
            args.type = type;
            GlobalPublish(args);
        }
    }

    public class PerSceneEventSystem
    {
        private HashSet<SubscriptionToken> _subscriptions;

        public PerSceneEventSystem()
        {
            // Subscribed on the event instance directly rather than through GlobalSubscribe, so
            // this listener is in no cache and outlives the scene changes it clears.
            GlobalEvents.GetEvent<UnitySceneChangeEvent>().Subscribe(ClearOnSceneChange);
            _subscriptions = new HashSet<SubscriptionToken>();
        }

        public void AddToken(SubscriptionToken token)
        {
            _subscriptions.Add(token);
        }

        public void RemoveToken(SubscriptionToken token)
        {
            _subscriptions.Remove(token);
        }

        private void ClearOnSceneChange()
        {
            Clear();
        }

        public void Clear(UnityApplictionEventArgs args)
        {
            Clear();
        }

        public void Clear()
        {
            // Disposes every stored token, then empties the set so the next scene starts with
            // none.
            foreach (var token in _subscriptions)
            {
                token.Dispose();
            }
            _subscriptions.Clear();
        }
    }
}
