/*
 * Plain value type bundling four socket metric fields for passing together.
 */
namespace PrideRen.NetModule.StreamLuasrv
{
	public struct StreamLuasrvMetricsArgs
	{
		public long socketMaxUpdateTime;
		public double socketSendSpeed;
		public double socketReceiveSpeed;
		public int socketMaxCountSentCommands;
	}
}
