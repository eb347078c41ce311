/*
 * Event carrying the TCP ping command passed to OnPing.
 */
using PrideRen.EventModel;
using PrideRen.NetModule.StreamSocket;

namespace PrideRen.NetModule.StreamTransport
{
    public class StreamTransportPing : CompositeEvent<StreamCommand>
    {
    }
}
