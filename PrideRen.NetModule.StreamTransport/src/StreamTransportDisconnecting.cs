/*
 * Payload-free event published by Disconnect and when a TCP dump replay ends.
 */
using PrideRen.EventModel;

namespace PrideRen.NetModule.StreamTransport
{
    public class StreamTransportDisconnecting : CompositeEvent
    {
    }
}
