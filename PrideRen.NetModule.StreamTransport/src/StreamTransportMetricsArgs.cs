/*
 * Metrics snapshot with TCP and UDP halves, published together through StreamTransportMetrics
 * after either channel reports.
 */
namespace PrideRen.NetModule.StreamTransport
{
    public struct StreamTransportMetricsArgs
    {
        /// <summary>
        /// Filled by OnTCPMetrics.
        /// </summary>
        public long socketMaxUpdateTime;
        public double socketSendSpeed;
        public double socketReceiveSpeed;
        public int socketMaxCountSentCommands;

        /// <summary>
        /// Filled by OnUDPMetrics.
        /// </summary>
        public long datagramMaxUpdateTime;
        public double datagramSendSpeed;
        public double datagramReceiveSpeed;
        public int datagramMaxCountSentCommands;
    }
}
