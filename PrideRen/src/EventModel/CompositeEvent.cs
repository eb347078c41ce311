/*
 * Typed and untyped publish-subscribe events over EventBase's shared Subscriptions list. Every
 * Subscribe overload fills in defaults and reaches the virtual four-argument form, which wraps
 * action and filter in DelegateReference objects, picks a subscription class by ThreadOption and
 * passes it to InternalSubscribe for a token. Publish forwards to InternalPublish, while
 * Unsubscribe and Contains scan Subscriptions under a lock on that list. The two classes differ
 * only in the payload: Predicate<TPayload> filters the typed one, Func<bool> the untyped one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrideRen.EventModel
{
	public class CompositeEvent<TPayload> : EventBase
	{
		public CompositeEvent() : base() {}

		public SubscriptionToken Subscribe(Action<TPayload> action) {
			return Subscribe(action, ThreadOption.None, false, null);
		}

		public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption) {
			return Subscribe(action, threadOption, false, null);
		}

		public SubscriptionToken Subscribe(Action<TPayload> action, Predicate<TPayload> filter) {
			return Subscribe(action, ThreadOption.None, false, filter);
		}

		public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, Predicate<TPayload> filter)
		{
			return Subscribe(action, threadOption, false, filter);
		}

		public SubscriptionToken Subscribe(Action<TPayload> action, bool keepSubscriberReferenceAlive) {
			return Subscribe(action, ThreadOption.None, keepSubscriberReferenceAlive, null);
		}

		public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive) {
			return Subscribe(action, threadOption, keepSubscriberReferenceAlive, null);
		}

		virtual public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Predicate<TPayload> filter)
		{
			// A null filter becomes the always-true DefaultPredicate, because DelegateReference
			// throws on a null delegate.
			Predicate<TPayload> evaluatedFilter = filter ?? DefaultPredicate;

			// keepSubscriberReferenceAlive governs both references: false holds only weak targets,
			// so a collected subscriber stops resolving and can no longer be matched by
			// Unsubscribe or Contains.
			IDelegateReference actionReference = new DelegateReference(action, keepSubscriberReferenceAlive);
			IDelegateReference filterReference = new DelegateReference(evaluatedFilter, keepSubscriberReferenceAlive);

			// PublisherThread records -1; UIThread posts to the dispatcher and BackgroundThread
			// queues to the thread pool, both with -1; None and UIThreadOncePerFrame fall to the
			// default and record the subscribing thread's managed id, read back through
			// GetSubscriptionThreadId.
			EventSubscription<TPayload> subscription = GetSubscription(actionReference, filterReference, threadOption);

			return InternalSubscribe(subscription);
		}

		virtual public void Publish(TPayload payload)
		{
			InternalPublish(payload);
		}

		virtual public SubscriptionToken Unsubscribe(Action<TPayload> subscriber)
		{
			EventSubscription<TPayload> eventSubscription;

			lock (Subscriptions)
			{
				// Delegate equality compares target and method, so a delegate rebuilt from a weak
				// reference still matches the caller's; only the first match is removed, so an
				// action subscribed twice needs two calls.
				eventSubscription = Subscriptions.Cast<EventSubscription<TPayload>>().FirstOrDefault(subscription => subscription.Action == subscriber);
				if (eventSubscription != null)
					Subscriptions.Remove(eventSubscription);
			}
			// Null when nothing matched, otherwise the token stored on the removed subscription.
			return eventSubscription == null ? null : eventSubscription.SubscriptionToken;
		}

		virtual public bool Contains(Action<TPayload> subscriber)
		{
			IEventSubscription eventSubscription;

			// Same search as Unsubscribe, without removing anything.
			lock (Subscriptions)
				eventSubscription = Subscriptions
					.Cast<EventSubscription<TPayload>>()
					.FirstOrDefault(subscription => subscription.Action == subscriber);

			return eventSubscription != null;
		}

		/// <summary>
		/// One shared instance serves every subscription given no filter.
		/// </summary>
		private static readonly Predicate<TPayload> DefaultPredicate = delegate(TPayload o) {
			return true;
		};

		private EventSubscription<TPayload> GetSubscription(IDelegateReference actionRef, IDelegateReference filterRef,
			ThreadOption threadOption) {
			EventSubscription<TPayload> subscription;
			switch (threadOption) {
				case ThreadOption.PublisherThread:
					subscription = new EventSubscription<TPayload>(actionRef, filterRef, -1);
					break;
				case ThreadOption.UIThread:
					subscription = new MainThreadEventSubscription<TPayload>(actionRef, filterRef);
					break;
				case ThreadOption.BackgroundThread:
					subscription = new BackgroundEventSubscription<TPayload>(actionRef, filterRef);
					break;
				default:
					subscription = new EventSubscription<TPayload>(actionRef, filterRef, System.Threading.Thread.CurrentThread.ManagedThreadId);
					break;
			}
			return subscription;
		}
	}

	public class CompositeEvent : EventBase
	{
		public CompositeEvent() : base() {}

		public SubscriptionToken Subscribe(Action action) {
			return Subscribe(action, ThreadOption.None, false, null);
		}

		public SubscriptionToken Subscribe(Action action, ThreadOption threadOption) {
			return Subscribe(action, threadOption, false, null);
		}

		public SubscriptionToken Subscribe(Action action, Func<bool> filter) {
			return Subscribe(action, ThreadOption.None, false, filter);
		}

		public SubscriptionToken Subscribe(Action action, ThreadOption threadOption, Func<bool> filter)
		{
			return Subscribe(action, threadOption, false, filter);
		}

		public SubscriptionToken Subscribe(Action action, bool keepSubscriberReferenceAlive) {
			return Subscribe(action, ThreadOption.None, keepSubscriberReferenceAlive, null);
		}

		public SubscriptionToken Subscribe(Action action, ThreadOption threadOption, bool keepSubscriberReferenceAlive) {
			return Subscribe(action, threadOption, keepSubscriberReferenceAlive, null);
		}

		virtual public SubscriptionToken Subscribe(Action action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Func<bool> filter)
		{
			// Same defaulting as the typed event; the untyped EventSubscription would accept a
			// null filter reference, but DelegateReference throws on a null delegate first.
			Func<bool> evaluatedFilter = filter ?? DefaultFilter;

			IDelegateReference actionReference = new DelegateReference(action, keepSubscriberReferenceAlive);
			IDelegateReference filterReference = new DelegateReference(evaluatedFilter, keepSubscriberReferenceAlive);

			EventSubscription subscription = GetSubscription(actionReference, filterReference, threadOption);

			return InternalSubscribe(subscription);
		}

		virtual public void Publish()
		{
			InternalPublish();
		}

		virtual public SubscriptionToken Unsubscribe(Action subscriber)
		{
			EventSubscription eventSubscription;

			lock (Subscriptions)
			{
				// Cast requires every entry to be an untyped EventSubscription; any other entry
				// makes it throw InvalidCastException.
				eventSubscription = Subscriptions.Cast<EventSubscription>().FirstOrDefault(subscription => subscription.Action == subscriber);
				if (eventSubscription != null)
					Subscriptions.Remove(eventSubscription);
			}
			return eventSubscription == null ? null : eventSubscription.SubscriptionToken;
		}

		virtual public bool Contains(Action subscriber)
		{
			IEventSubscription eventSubscription;

			lock (Subscriptions)
				eventSubscription = Subscriptions
					.Cast<EventSubscription>()
					.FirstOrDefault(subscription => subscription.Action == subscriber);

			return eventSubscription != null;
		}

		private static readonly Func<bool> DefaultFilter = delegate() {
			return true;
		};

		/// <summary>
		/// Mirrors the typed GetSubscription, with the untyped subscription classes.
		/// </summary>
		private EventSubscription GetSubscription(IDelegateReference actionRef, IDelegateReference filterRef,
			ThreadOption threadOption) {
			EventSubscription subscription;
			switch (threadOption) {
				case ThreadOption.PublisherThread:
					subscription = new EventSubscription(actionRef, filterRef, -1);
					break;
				case ThreadOption.UIThread:
					subscription = new MainThreadEventSubscription(actionRef, filterRef);
					break;
				case ThreadOption.BackgroundThread:
					subscription = new BackgroundEventSubscription(actionRef, filterRef);
					break;
				default:
					subscription = new EventSubscription(actionRef, filterRef, System.Threading.Thread.CurrentThread.ManagedThreadId);
					break;
			}
			return subscription;
		}
	}
}
