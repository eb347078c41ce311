/*
 * Where an action runs; None and UIThreadOncePerFrame hit CompositeEvent's default, recording the
 * subscriber's thread.
 */
namespace PrideRen.EventModel
{
	public enum ThreadOption
	{
		PublisherThread,
		UIThread,
		UIThreadOncePerFrame,
		BackgroundThread,
		None
	}
}
