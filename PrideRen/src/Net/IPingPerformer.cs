/*
 * A switch that enables pinging, plus a call that forces a ping at once.
 */
namespace PrideRen.Net
{
	public interface IPingPerformer
	{
		bool PingEnabled { get; set; }
		void ForcePing();
	}
}
