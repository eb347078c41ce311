/*
 * Event carrying the combined TCP and UDP metrics from both metric handlers.
 */
using PrideRen.EventModel;

namespace PrideRen.NetModule.StreamTransport
{
    public class StreamTransportMetrics : CompositeEvent<StreamTransportMetricsArgs>
    {
    }
}
