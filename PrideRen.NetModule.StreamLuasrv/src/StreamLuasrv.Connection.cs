using PrideRen.Threading;
using PrideRen.EventModel;

namespace PrideRen.NetModule.StreamLuasrv
{
    public partial class StreamLuasrv
    {
        /// <summary>
        /// True from Connected to Disconnected: while the socket has a session.
        /// </summary>
        private volatile bool isSocketSession;

        private void OnConnected()
        {
            isSocketSession = true;
            BaseThreadDispatcher.Current.InvokeOnMainThread(() => GlobalEvents.GetEvent<StreamLuasrvConnected>().Publish());
        }

        /// <summary>
        /// The session is over; OnReconnecting, raised next, marks the socket connected again when
        /// it retries.
        /// </summary>
        private void OnDisconnected()
        {
            isSocketSession = false;
            isSocketConnected = false;
            BaseThreadDispatcher.Current.InvokeOnMainThread(() => GlobalEvents.GetEvent<StreamLuasrvDisconnected>().Publish());
        }
    }
}
