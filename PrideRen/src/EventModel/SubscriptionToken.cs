/*
 * Gives a subscriber a disposable handle for undoing a subscription. The constructor stores the
 * unsubscribe callback and a fresh Guid, and equality and hashing use only that Guid. Dispose
 * passes the token itself to the callback once, then clears it, so repeated Dispose calls do
 * nothing.
 */
using System;

namespace PrideRen.EventModel
{
    public class SubscriptionToken : IDisposable, IEquatable<SubscriptionToken>
    {
        private readonly Guid guid;
        /// <summary>
        /// Calling the action unsubscribes the EventSubscriber from the Event.
        /// </summary>
        private Action<SubscriptionToken> action;

        public SubscriptionToken(Action<SubscriptionToken> unsubscribeAction)
        {
            action = unsubscribeAction;
            guid = Guid.NewGuid();
        }

        public bool Equals(SubscriptionToken other)
        {
            if (other == null) return false;
            // Two tokens built from the same callback still differ, since each one gets its own
            // Guid.
            return Equals(this.guid, other.guid);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            return this.Equals(obj as SubscriptionToken);
        }

        public override int GetHashCode()
        {
            return this.guid.GetHashCode();
        }

        public virtual void Dispose()
        {
            if (action != null)
            {
                action.Invoke(this);
                action = null;
            }
            GC.SuppressFinalize(this);
        }
    }
}
