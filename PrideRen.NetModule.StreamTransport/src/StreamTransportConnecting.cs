/*
 * Payload-free event published by Connect and when ReadSocketDump starts.
 */
using PrideRen.EventModel;

namespace PrideRen.NetModule.StreamTransport
{
    public class StreamTransportConnecting : CompositeEvent
    {
    }
}
