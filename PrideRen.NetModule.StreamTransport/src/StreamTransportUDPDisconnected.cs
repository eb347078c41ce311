/*
 * Payload-free event type, obtained and published through GlobalEvents.GetEvent.
 */
using PrideRen.EventModel;

namespace PrideRen.NetModule.StreamTransport
{
    public class StreamTransportUDPDisconnected : CompositeEvent
    {
    }
}
