/*
 * Plain holders that GetExecutionStrategy fills in; Execute tests the filter and, if it passes,
 * hands the action to invokeAction, which picks the thread.
 */
using System;

namespace PrideRen.EventModel
{
	class ExecutionStrategy : IExecutionStrategy
	{
		public int subscriptionThreadId;
		public Action action;
		public Func<bool> filter;
		public Action<Action> invokeAction;

		public ExecutionStrategy() {}

		/// <summary>
		/// The argument is ignored, since the untyped action takes none.
		/// </summary>
		public void Execute(object arg) {
			if (filter()) {
				invokeAction(action);
			}
		}

		public void Execute() {
			if (filter()) {
				invokeAction(action);
			}
		}

		public int GetSubscriptionThreadId() {
			return subscriptionThreadId;
		}

		public override string ToString() {
			return string.Format("subscriptionThreadId = {0}, action = {1}, filter = {2}, invokeAction = {3}",
				subscriptionThreadId, action, filter, invokeAction);
		}
	}

	class ExecutionStrategy<TPayload> : IExecutionStrategy
	{
		public int subscriptionThreadId;
		public Action<TPayload> action;
		public Predicate<TPayload> filter;
		public Action<Action<TPayload>, TPayload> invokeAction;

		public ExecutionStrategy() {}

		public void Execute(object arg) {
			// Unboxing cast: a wrong type throws InvalidCastException, and null throws when
			// TPayload is a value type.
			var payload = (TPayload)arg;
			if (filter(payload)) {
				invokeAction(action, payload);
			}
		}

		public void Execute() {
			// Without an argument, filter and action both see default(TPayload), such as null or
			// 0.
			TPayload payload = default(TPayload);
			if (filter(payload)) {
				invokeAction(action, payload);
			}
		}

		public int GetSubscriptionThreadId() {
			return subscriptionThreadId;
		}

		public override string ToString() {
			return string.Format("subscriptionThreadId = {0}, action = {1}, filter = {2}, invokeAction = {3}",
				subscriptionThreadId, action, filter, invokeAction);
		}
	}
}
