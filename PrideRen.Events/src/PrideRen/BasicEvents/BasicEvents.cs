/*
 * Declares connection-failure reasons, a connection-fail event with an int payload, and a
 * per-scene event whose args hold the new main camera as an untyped object.
 */
using PrideRen.EventModel;

namespace PrideRen.BasicEvents
{
    public enum ConnectionFailReason
    {
        NO_ERROR,
        CONNECTION_FAIL,
        SERVER_DISCONNECT,
        CLIENT_ERROR,
        SECOND_CONNECTION_DISCONNECT
    }

    public class ConnectionFailEvent : CompositeEvent<int> { }

    public class MainCameraChangedEventArgs
    {
        public object camera;
    }

    public class MainCameraChangedEvent : EventModelUtils.OneSceneOnlyEvent<MainCameraChangedEvent, MainCameraChangedEventArgs>
    {}
}
