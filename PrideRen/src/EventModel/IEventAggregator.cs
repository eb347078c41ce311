/*
 * Returns the event of type T; T needs a parameterless constructor.
 */
namespace PrideRen.EventModel
{
	public interface IEventAggregator
	{
		T GetEvent<T>() where T:EventBase, new();
	}
}
