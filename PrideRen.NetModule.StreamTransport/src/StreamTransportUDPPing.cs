/*
 * Event carrying the UDP ping command passed to OnUDPPing.
 */
using PrideRen.EventModel;
using PrideRen.NetModule.StreamSocket;

namespace PrideRen.NetModule.StreamTransport
{
    public class StreamTransportUDPPing : CompositeEvent<StreamCommand>
    {
    }
}
