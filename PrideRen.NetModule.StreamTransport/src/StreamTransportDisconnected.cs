/*
 * Payload-free event published on the main thread when a TCP dump replay ends.
 */
using PrideRen.EventModel;

namespace PrideRen.NetModule.StreamTransport
{
    public class StreamTransportDisconnected : CompositeEvent
    {
    }
}
