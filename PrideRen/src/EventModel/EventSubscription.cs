/*
 * Subscriptions keep an action and a filter behind IDelegateReference and build a fresh
 * ExecutionStrategy on each request. Constructors check delegate types up front, so a mistyped or
 * already collected delegate fails at subscribe time. GetExecutionStrategy resolves both delegates
 * and returns null if either is gone; the strategy then calls back into InvokeAction, which runs
 * inline here and is overridden by the main-thread and background subclasses to post work
 * elsewhere. The typed form requires a filter; the untyped one treats a missing filter as always
 * true.
 */
using System;

namespace PrideRen.EventModel
{
	public class EventSubscription<TPayload> : IEventSubscription
	{
		readonly IDelegateReference actionReference_;
		readonly IDelegateReference filterReference_;
		readonly int threadId_;

		public EventSubscription(IDelegateReference actionRef, IDelegateReference filterRef, int threadId = -1) {
			if (actionRef == null) throw new ArgumentNullException("actionRef");
			// Target is read now: a weak reference whose subscriber is already gone returns null,
			// which fails this test and throws.
			if (!(actionRef.Target is Action<TPayload>)) {
				throw new ArgumentException(typeof(Action<TPayload>).FullName + " is a wrong type for actionRef",
					"actionRef");
			}

			if (filterRef == null) throw new ArgumentNullException("filterReference");
			if (!(filterRef.Target is Predicate<TPayload>)) {
				throw new ArgumentException(typeof(Predicate<TPayload>).FullName + " is a wrong type for filterRef",
					"filterRef");
			}

			actionReference_ = actionRef;
			filterReference_ = filterRef;
			threadId_ = threadId;
		}

		/// <summary>
		/// Resolved on each access, so under a weak reference this turns null once the subscriber
		/// is collected.
		/// </summary>
		public Action<TPayload> Action {
			get { return (Action<TPayload>)this.actionReference_.Target; }
		}

		public Predicate<TPayload> Filter {
			get { return (Predicate<TPayload>)this.filterReference_.Target; }
		}

		public SubscriptionToken SubscriptionToken { get; set; }

		public virtual IExecutionStrategy GetExecutionStrategy() {
			Action<TPayload> action = Action;
			Predicate<TPayload> filter = Filter;
			// Null tells the caller the subscriber is gone and there is nothing to run.
			if (action == null || filter == null) {
				return null;
			}

			// A new strategy for each publish: one kept by the subscription would hold the
			// subscriber strongly.
			ExecutionStrategy<TPayload> executionStrategy = new ExecutionStrategy<TPayload>();
			executionStrategy.subscriptionThreadId = threadId_;
			// The virtual method group binds to this subscription, so a subclass override decides
			// the thread.
			executionStrategy.invokeAction = InvokeAction;
			executionStrategy.action = action;
			executionStrategy.filter = filter;
			return executionStrategy;
		}

		/// <summary>
		/// The base behaviour runs the action synchronously on whichever thread executes the
		/// strategy.
		/// </summary>
		public virtual void InvokeAction(Action<TPayload> action, TPayload argument) {
			if (action == null) throw new ArgumentNullException("action");

			action(argument);
		}
	}

	public class EventSubscription : IEventSubscription
	{
		readonly IDelegateReference actionReference_;
		readonly IDelegateReference filterReference_;
		readonly int threadId_;

		public EventSubscription(IDelegateReference actionRef, IDelegateReference filterRef, int threadId = -1) {
			if (actionRef == null) throw new ArgumentNullException("actionRef");
			if (!(actionRef.Target is Action)) {
				throw new ArgumentException(typeof(Action).FullName + " is a wrong type for actionRef",
					"actionRef");
			}

			// A null filter reference is allowed here: the action then runs on every publish.
			if (filterRef != null && !(filterRef.Target is Func<bool>)) {
				throw new ArgumentException(typeof(Func<bool>).FullName + " is a wrong type for filterRef",
					"filterRef");
			}

			actionReference_ = actionRef;
			filterReference_ = filterRef;
			threadId_ = threadId;
		}

		public Action Action {
			get { return (Action)this.actionReference_.Target; }
		}

		public Func<bool> Filter {
			get { return this.filterReference_ == null
							? null
							: (Func<bool>) this.filterReference_.Target; }
		}

		public SubscriptionToken SubscriptionToken { get; set; }

		public virtual IExecutionStrategy GetExecutionStrategy() {
			Action action = Action;
			// Filter itself returns null for a missing reference, which would make the null check
			// below drop the subscription, so an always-true filter stands in.
			Func<bool> filter = filterReference_ != null ? Filter : () => true;
			if (action == null || filter == null) {
				return null;
			}

			ExecutionStrategy executionStrategy = new ExecutionStrategy();
			executionStrategy.subscriptionThreadId = threadId_;
			executionStrategy.invokeAction = InvokeAction;
			executionStrategy.action = action;
			executionStrategy.filter = filter;
			return executionStrategy;
		}

		public virtual void InvokeAction(Action action) {
			if (action == null) throw new ArgumentNullException("action");
			action();
		}
	}

	public class MainThreadEventSubscription<TPayload> : EventSubscription<TPayload>
	{
		/// <summary>
		/// These subclasses always record -1 as their thread id.
		/// </summary>
		public MainThreadEventSubscription(IDelegateReference actionRef, IDelegateReference filterRef)
			: base(actionRef, filterRef, -1) { }

		public override void InvokeAction(Action<TPayload> action, TPayload argument) {
			// The closure captures action and argument, so the queued task runs later with the
			// payload given at publish time.
			Threading.BaseThreadDispatcher.Current.PostTask(() => action(argument));
		}
	}

	public class MainThreadEventSubscription : EventSubscription
	{
		public MainThreadEventSubscription(IDelegateReference actionRef, IDelegateReference filterRef)
			: base(actionRef, filterRef, -1) { }

		public override void InvokeAction(Action action) {
			// The action is posted as is, with no closure.
			Threading.BaseThreadDispatcher.Current.PostTask(action);
		}
	}

	public class BackgroundEventSubscription<TPayload> : EventSubscription<TPayload>
	{
		public BackgroundEventSubscription(IDelegateReference actionRef, IDelegateReference filterRef)
			: base(actionRef, filterRef, -1) { }

		public override void InvokeAction(Action<TPayload> action, TPayload argument) {
			// Runs on a thread-pool thread; the state object is unused and the payload travels in
			// the closure.
			System.Threading.ThreadPool.QueueUserWorkItem(o => action(argument));
		}
	}

	public class BackgroundEventSubscription : EventSubscription
	{
		public BackgroundEventSubscription(IDelegateReference actionRef, IDelegateReference filterRef)
			: base(actionRef, filterRef, -1) { }

		public override void InvokeAction(Action action) {
			System.Threading.ThreadPool.QueueUserWorkItem(o => action());
		}
	}
}
