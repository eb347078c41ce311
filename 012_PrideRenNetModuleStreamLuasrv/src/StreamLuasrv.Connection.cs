using PrideRen.Threading;
using PrideRen.EventModel;

namespace PrideRen.NetModule.StreamLuasrv
{
    public partial class StreamLuasrv
    {
        private void OnConnected()
        {
            BaseThreadDispatcher.Current.InvokeOnMainThread(() => GlobalEvents.GetEvent<StreamLuasrvConnected>().Publish());
        }

        /// <summary>
        /// The session is over; OnReconnecting, raised next, marks the socket connected again when
        /// it retries.
        /// </summary>
        private void OnDisconnected()
        {
            isSocketConnected = false;
            BaseThreadDispatcher.Current.InvokeOnMainThread(() => GlobalEvents.GetEvent<StreamLuasrvDisconnected>().Publish());
        }
    }
}
