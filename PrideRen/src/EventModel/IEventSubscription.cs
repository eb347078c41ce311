/*
 * A subscription with its token; GetExecutionStrategy may return null once the subscriber is
 * collected.
 */
namespace PrideRen.EventModel
{
	public interface IEventSubscription
	{
		SubscriptionToken SubscriptionToken { get; set; }
		IExecutionStrategy GetExecutionStrategy();
	}
}
