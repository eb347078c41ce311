using PrideRen.Threading;

using PrideRen.EventModel;

namespace PrideRen.NetModule.StreamTransport
{
    public partial class StreamTransport
    {
        /// <summary>
        /// True from Connected to Disconnected: while the socket has a session.
        /// </summary>
        private volatile bool isSocketSession;

        /// <summary>
        /// Handle socket connected.
        /// </summary>
        private void OnConnected() {
            isSocketSession = true;
            BaseThreadDispatcher.Current.InvokeOnMainThread(()=>{
                GlobalEvents.GetEvent<StreamTransportConnected>().Publish();
            });
        }

        /// <summary>
        /// Handle socket disconnected. The session is over; OnReconnecting, raised next, marks the
        /// socket connected again when it retries.
        /// </summary>
        private void OnDisconnected() {
            isSocketSession = false;
            isSocketConnected = false;
            BaseThreadDispatcher.Current.InvokeOnMainThread(()=>{
                GlobalEvents.GetEvent<StreamTransportDisconnected>().Publish();
            });
        }

        /// <summary>
        /// Handle datagram entered.
        /// </summary>
        private void OnDatagramConnected() {
            BaseThreadDispatcher.Current.InvokeOnMainThread(()=>{
                GlobalEvents.GetEvent<StreamTransportUDPConnected>().Publish();
            });
        }

        /// <summary>
        /// Handle datagram disconnected; OnDatagramReconnecting, raised next, marks it connected
        /// again when it binds anew.
        /// </summary>
        private void OnDatagramDisconnected() {
            isDatagramConnected = false;
            BaseThreadDispatcher.Current.InvokeOnMainThread(()=>{
                GlobalEvents.GetEvent<StreamTransportUDPDisconnected>().Publish();
            });
        }
    }
}
