/*
 * Runs a subscriber with or without an argument and exposes its recorded thread id.
 */
namespace PrideRen.EventModel
{
	public interface IExecutionStrategy
	{
		void Execute(object arg);
		void Execute();
		int GetSubscriptionThreadId();
	}
}
