/*
 * Keeps an event's subscriptions in one list and publishes to them. Each publish first drops
 * subscriptions whose execution strategy is null, then runs the remaining strategies outside the
 * lock. Subscribing creates a token that carries Unsubscribe, and Unsubscribe removes every
 * subscription holding an equal token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PrideRen.Threading;

namespace PrideRen.EventModel
{
	/// <summary>
	/// Holds an event's subscriptions and publishes to them. A subscription whose thread id is -1
	/// or the publishing thread's runs inline; any other is posted to the thread dispatcher.
	/// </summary>
	public abstract class EventBase
	{
		private readonly List<IEventSubscription> subscriptions_ = new List<IEventSubscription>();

		protected EventBase() {}

		protected ICollection<IEventSubscription> Subscriptions {
			get { return subscriptions_; }
		}

		protected virtual SubscriptionToken InternalSubscribe(IEventSubscription eventSubscription) {
			if (eventSubscription == null) throw new ArgumentNullException("eventSubscription");

			eventSubscription.SubscriptionToken = new SubscriptionToken(Unsubscribe);
			// Subscriptions returns subscriptions_ itself, so every member here locks the same
			// list object.
			lock (Subscriptions)
				Subscriptions.Add(eventSubscription);
			return eventSubscription.SubscriptionToken;
		}

		protected virtual void InternalPublish(object argument) {
			// Strategies are copied before any handler runs, so a handler that subscribes or
			// unsubscribes does not change the collection being iterated.
			foreach (IExecutionStrategy strategy in PruneAndReturnStrategies())
				Run(strategy, () => strategy.Execute(argument));
		}

		protected virtual void InternalPublish() {
			foreach (IExecutionStrategy strategy in PruneAndReturnStrategies())
				Run(strategy, strategy.Execute);
		}

		public virtual void Unsubscribe(SubscriptionToken token) {
			lock (Subscriptions)
				subscriptions_.RemoveAll(subscription => subscription.SubscriptionToken.Equals(token));
		}

		public virtual bool Contains(SubscriptionToken token) {
			lock (Subscriptions)
				return subscriptions_.Exists(subscription => subscription.SubscriptionToken.Equals(token));
		}

		private static void Run(IExecutionStrategy strategy, Action execute) {
			int threadId = strategy.GetSubscriptionThreadId();
			if (threadId == -1 || threadId == Thread.CurrentThread.ManagedThreadId)
				execute();
			else
				BaseThreadDispatcher.Current.PostTask(execute);
		}

		/// <summary>
		/// Drops the dead subscriptions and takes the live ones' strategies under the lock.
		/// </summary>
		private List<IExecutionStrategy> PruneAndReturnStrategies() {
			List<IExecutionStrategy> strategies = new List<IExecutionStrategy>();
			lock (Subscriptions) {
				// Walking backward keeps the not-yet-visited indexes valid after RemoveAt, and
				// Insert(0) restores subscription order: for [a, b (null strategy), c] the result
				// is [a, c].
				for (int i = subscriptions_.Count - 1; i >= 0; i--) {
					IExecutionStrategy strategy = subscriptions_[i].GetExecutionStrategy();
					if (strategy == null)
						subscriptions_.RemoveAt(i);
					else
						strategies.Insert(0, strategy);
				}
			}
			return strategies;
		}
	}
}
