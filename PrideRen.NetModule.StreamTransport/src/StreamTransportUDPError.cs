/*
 * Event carrying the exception that OnDatagramError receives, published on the main thread.
 */
using System;
using PrideRen.EventModel;

namespace PrideRen.NetModule.StreamTransport
{
    public class StreamTransportUDPError : CompositeEvent<Exception>
    {
    }
}
