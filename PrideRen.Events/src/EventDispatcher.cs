/*
 * Holds a list of callbacks and calls them in list order on each Dispatch. It comes in four forms
 * that differ only in how many arguments they pass, from three down to none. Subscribe and the
 * Actions add accessor append to the list, Unsubscribe and remove take out one matching entry, and
 * Clear drops the list. count and hasListener mirror the list so that Dispatch can skip the loop
 * when nothing is subscribed. An exception from a callback is handed to Logs.Add and is not thrown
 * to the caller.
 */
using System;
using System.Collections.Generic;

namespace PrideRen.Events
{
    public class EventDispatcher<ParamType1, ParamType2, ParamType3>
    {
        /// <summary>
        /// Lets callers use += and -= on Actions, which route to Subscribe and Unsubscribe, so both
        /// styles share one list.
        /// </summary>
        public event Action<ParamType1, ParamType2, ParamType3> Actions
        {
            add { Subscribe(value); }
            remove { Unsubscribe(value); }
        }

        /// <summary>
        /// Kept equal to callbacks.Count. Dispatch loops up to this field and re-reads it on each
        /// pass, so a callback added during a dispatch is also called in that dispatch.
        /// </summary>
        private int count = 0;
        private bool hasListener;
        private List<Action<ParamType1, ParamType2, ParamType3>> callbacks;
        
        public void Subscribe(Action<ParamType1, ParamType2, ParamType3> callback)
        {
            // The list is created on first use, so a dispatcher nobody subscribes to allocates
            // nothing. Duplicates are allowed, and each copy is called.
            if (callbacks == null)
                callbacks = new List<Action<ParamType1, ParamType2, ParamType3>>();
            callbacks.Add(callback);
            ++count;
            hasListener = true;
        }

        public void Unsubscribe(Action<ParamType1, ParamType2, ParamType3> callback)
        {
            // Contains and Remove use delegate equality, and Remove takes only the first match, so
            // a callback subscribed twice needs two Unsubscribe calls. An unknown callback throws
            // instead of being ignored.
            if (callbacks.Contains(callback))
                callbacks.Remove(callback);
            else
                throw new ArgumentOutOfRangeException("Failed to unsubscribe callback");
            // count is taken from the list instead of decremented, and hasListener follows it, so
            // after the last removal Dispatch does nothing.
            count = callbacks.Count;
            hasListener = count > 0;
        }

        
        public void Clear()
        {
            if (callbacks != null)
            {
                callbacks.Clear();
                // Setting the list to null means the next Subscribe starts a fresh list.
                callbacks = null;
                count = 0;
                hasListener = false;
            }
        }

        public void Dispatch(ParamType1 param1, ParamType2 param2, ParamType3 param3)
        {
            // The try wraps the whole loop, so when a callback throws, the callbacks after it are
            // not called for this dispatch; the exception is logged.
            if (hasListener)
                try
                {
                    for (int i = 0; i < count; i++)
                        callbacks[i](param1, param2, param3);
                }
                catch (Exception e)
                {
                    Logs.Add(e);
                }
        }
    }

    /// <summary>
    /// Same as the three-argument form, passing two arguments to each callback.
    /// </summary>
    public class EventDispatcher<ParamType1, ParamType2>
    {
        public event Action<ParamType1, ParamType2> Actions
        {
            add { Subscribe(value); }
            remove { Unsubscribe(value); }
        }

        private int count = 0;
        private bool hasListener;
        private List<Action<ParamType1, ParamType2>> callbacks;
        
        public void Subscribe(Action<ParamType1, ParamType2> callback)
        {
            if (callbacks == null)
                callbacks = new List<Action<ParamType1, ParamType2>>();
            callbacks.Add(callback);
            ++count;
            hasListener = true;
        }

        public void Unsubscribe(Action<ParamType1, ParamType2> callback)
        {
            if (callbacks.Contains(callback))
                callbacks.Remove(callback);
            else
                throw new ArgumentOutOfRangeException("Failed to unsubscribe callback");
            count = callbacks.Count;
            hasListener = count > 0;
        }

        
        public void Clear()
        {
            if (callbacks != null)
            {
                callbacks.Clear();
                callbacks = null;
                count = 0;
                hasListener = false;
            }
        }

        public void Dispatch(ParamType1 param1, ParamType2 param2)
        {
            if (hasListener)
                try
                {
                    for (int i = 0; i < count; i++)
                        callbacks[i](param1, param2);
                }
                catch (Exception e)
                {
                    Logs.Add(e);
                }
        }
    }

    /// <summary>
    /// Same as the three-argument form, with one argument per callback.
    /// </summary>
    public class EventDispatcher<ParamType>
    {
        public event Action<ParamType> Actions
        {
            add { Subscribe(value); }
            remove { Unsubscribe(value); }
        }

        private int count = 0;
        private bool hasListener;
        private List<Action<ParamType>> callbacks;
        
        public void Subscribe(Action<ParamType> callback)
        {
            if (callbacks == null)
                callbacks = new List<Action<ParamType>>();
            callbacks.Add(callback);
            ++count;
            hasListener = true;
        }

        public void Unsubscribe(Action<ParamType> callback)
        {
            if (callbacks.Contains(callback))
                callbacks.Remove(callback);
            else
                throw new ArgumentOutOfRangeException("Failed to unsubscribe callback");
            count = callbacks.Count;
            hasListener = count > 0;
        }

        
        public void Clear()
        {
            if(callbacks != null)
            {
                callbacks.Clear();
                callbacks = null;
                count = 0;
                hasListener = false;
            }
        }

        public void Dispatch(ParamType param)
        {
            if (hasListener)
                try
                {
                    for (int i = 0; i < count; i++)
                        callbacks[i](param);
                }
                catch (Exception e)
                {
                    Logs.Add(e);
                }
        }
    }

    /// <summary>
    /// Same as the three-argument form, for callbacks that take no arguments; Actions here is an
    /// event of plain Action.
    /// </summary>
    public class EventDispatcher
    {
        public event Action Actions
        {
            add { Subscribe(value); }
            remove { Unsubscribe(value); }
        }

        private int count = 0;
        private bool hasListener;
        private List<Action> callbacks;
        
        public void Subscribe(Action callback)
        {
            if (callbacks == null)
                callbacks = new List<Action>();
            callbacks.Add(callback);
            ++count;
            hasListener = true;
        }

        public void Unsubscribe(Action callback)
        {
            if (callbacks.Contains(callback))
                callbacks.Remove(callback);
            else
                throw new ArgumentOutOfRangeException("Failed to unsubscribe callback");
            count = callbacks.Count;
            hasListener = count > 0;
        }

        public void Clear()
        {
            if (callbacks != null)
            {
                callbacks.Clear();
                callbacks = null;
                count = 0;
                hasListener = false;
            }
        }

        public void Dispatch()
        {
            if (hasListener)
                try
                {
                    for (int i = 0; i < count; i++)
                        callbacks[i]();
                }
                catch (Exception e)
                {
                    Logs.Add(e);
                }
        }
    }
}
