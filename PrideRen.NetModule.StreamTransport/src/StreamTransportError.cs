/*
 * Event carrying the exception that OnSocketError receives, published on the main thread.
 */
using System;
using PrideRen.EventModel;

namespace PrideRen.NetModule.StreamTransport
{
    public class StreamTransportError : CompositeEvent<Exception>
    {
    }
}
