/*
 * Singleton module that runs one TCP channel (ThreadStreamSocket) and one UDP channel
 * (ThreadStreamUDP). Each channel has its own AMF3 send and receive buffers, and received bytes go
 * to the main or udp IHandler. Connect queues an enter command and starts TCP but only stores the
 * UDP details. DatagramConnect later opens UDP once the main handler reports a handshake. Socket
 * callbacks update the connection flags, drive bounded reconnects, and republish errors, pings and
 * metrics as GlobalEvents on the main thread. A dump reader can replay recorded traffic instead;
 * while one is active, Send, Connect and DatagramConnect refuse and Disconnect only stops the
 * replay.
 */
using System;
using System.Net.Sockets;

using PrideRen.Net;
using PrideRen.NetModule.StreamSocket;
using PrideRen.Threading;
using PrideRen.StreamSerialization.Amf3Serialization;

using PrideRen.EventModel;

namespace PrideRen.NetModule.StreamTransport
{
    public partial class StreamTransport : IModule, IDisposable
    {
        /// <summary>
        /// IsHandshaked gates Send, Connect and DatagramConnect; Deserialize becomes the callback
        /// of the matching receive buffer.
        /// </summary>
        public interface IHandler
        {
            bool IsHandshaked { get; }
            void Deserialize(Amf3Parser parser, byte[] buffer, int startKey, int count);
        }

        // Singleton
        private static StreamTransport instance;

        /// <summary>
        /// Number of UDP reconnect callbacks allowed before the datagram is disabled.
        /// </summary>
        private const int DatagramReconnectionNumber = 3;

        // Transport connection state
        private bool isTransportConnected = false;

        // Socket fields
        private ThreadStreamSocket socket;
        private Amf3SendStreamTransportBuffer socketSendBuffer;
        private Amf3ReceiveStreamTransportBuffer socketReceiveBuffer;
        /// <summary>
        /// Kept so OnReconnecting can queue the same enter command again.
        /// </summary>
        private StreamCommand socketEnter = null;
        private ConnectionInfo socketInfo;
        /// <summary>
        /// Set true when a connect starts, not when it completes; Connect refuses while it is set.
        /// </summary>
        private bool isSocketConnected = false;

        /// <summary>
        /// Set once by the constructor; 0 means TCP is never reconnected.
        /// </summary>
        private readonly int numberOfReconnections;
        private int countSocketReconnections;
        private IHandler main = null;

        // Datagram fields
        private ThreadStreamUDP datagram;
        /// <summary>
        /// Stored by Connect and cleared by Disconnect; DatagramConnect needs it non-empty.
        /// </summary>
        private string udpInfo;
        private bool isDatagramConnected;
        private StreamCommand datagramEnter = null;
        private int countDatagramReconnections = 0;
        private Amf3SendStreamTransportBuffer datagramSendBuffer;
        private Amf3ReceiveStreamTransportBuffer datagramReceiveBuffer;
        private IHandler udp = null;
        /// <summary>
        /// Set once UDP reconnects are used up; DatagramConnect then refuses, and Connect does not
        /// clear it.
        /// </summary>
        private bool disableDatagram = false;
        /// <summary>
        /// The continueDump flag from Connect, kept for DatagramConnect.
        /// </summary>
        private bool continueDumpDatagram;

        // Metrics
        private StreamTransportMetricsArgs metricsArgs = new StreamTransportMetricsArgs();

        // Dump reader
        private PrideRen.NetModule.StreamSocket.DumpReader tcpReader;
        /// <summary>
        /// Non-null while a UDP dump replay runs, and its End handler sets it back to null; either
        /// reader being set blocks Send, Connect and DatagramConnect.
        /// </summary>
        private PrideRen.NetModule.StreamSocket.DumpReader udpReader;

        /// <summary>
        /// Stored by ReadSocketDump and handed to new readers; ReadDatagramDump uses this stored
        /// value, not a parameter of its own.
        /// </summary>
        private volatile float scale;

        public float ReadScale {
            get {
                return scale;
            }
            // Also updates readers that are already running.
            set {
                scale = value;
                if (tcpReader != null) {
                    tcpReader.Scale = scale;
                }
                if (udpReader != null) {
                    udpReader.Scale = scale;
                }
            }
        }

        /// <summary>
        /// Sum of both channels' counters.
        /// </summary>
        public long ReceivedBytes {
            get {
                return socket.ReceivedBytes + datagram.ReceivedBytes;
            }
        }

        public long SentBytes {
            get {
                return socket.SentBytes + datagram.SentBytes;
            }
        }

        /// <summary>
        /// These four debug flags are forwarded to the buffers, where true makes each Serialize or
        /// Deserialize hex-dump its bytes.
        /// </summary>
        public bool IsSocketDebugSend {
            get {
                return socketSendBuffer != null && socketSendBuffer.IsDebug;
            }
            set {
                if (socketSendBuffer != null) {
                    socketSendBuffer.IsDebug = value;
                }
            }
        }

        public bool IsSocketDebugReceive {
            get {
                return socketReceiveBuffer != null && socketReceiveBuffer.IsDebug;
            }
            set {
                if (socketReceiveBuffer != null) {
                    socketReceiveBuffer.IsDebug = value;
                }
            }
        }

        public bool IsUDPDebugSend {
            get {
                return datagramSendBuffer != null && datagramSendBuffer.IsDebug;
            }
            set {
                if (datagramSendBuffer != null) {
                    datagramSendBuffer.IsDebug = value;
                }
            }
        }

        public bool IsUDPDebugReceive {
            get {
                return datagramReceiveBuffer != null && datagramReceiveBuffer.IsDebug;
            }
            set {
                if (datagramReceiveBuffer != null) {
                    datagramReceiveBuffer.IsDebug = value;
                }
            }
        }

        /// <summary>
        /// Read by OnDatagramReconnecting; Connect resets it to false.
        /// </summary>
        public bool DisableUDPReconnects {
            get;
            set;
        }

        /// <summary>
        /// Write-only: a name "x" gives "x.tcp" and "x.udp", while null or empty clears both. The
        /// dump readers do nothing unless these names are set.
        /// </summary>
        public string DumpFileName {
            set {
                if (string.IsNullOrEmpty(value)) {
                    socket.DumpFileName = null;
                    datagram.DumpFileName = null;
                } else {
                    socket.DumpFileName = value + ".tcp";
                    datagram.DumpFileName = value + ".udp";
                }
            }
        }

        /// <summary>
        /// Return singleton instance.
        /// </summary>
        public static StreamTransport Get {
            // Returns null, after logging an error, before the constructor has run or after
            // Dispose.
            get {
                if (instance == null) {
                    Logs.Add("StreamTransport.Get(): not instantiated!", LoggerLevel.ERROR);
                }
                return instance;
            }
        }

        /// <summary>
        /// Init method. Must be implemented by interface.
        /// </summary>
        public bool Init() {
            // Does no work; all setup happens in the constructor.
            return true;
        }

        /// <param name="numberOfReconnections">if 0 - not reconnect.</param>
        public StreamTransport(IHandler main, IHandler udp, int numberOfReconnections = 0,
                               int startSendBufferSize = 32 * 1024, int startReceiveBufferSize = 32 * 1024, int socketReceiveDataSize = 32 * 1024, int sleepTime = 10, int tasksBufferSize = 100, int pingInterval = 3000, int metricsUpdateInterval = 1000, int udpPingInterval = 3000, int sendStandbyInterval = 5*60*1000, bool disconnectAfterSendStandby = false
                              ) {
            // A second instance logs and returns early, so it has no sockets or buffers and the
            // first stays registered.
            if (instance != null) {
                Logs.Add("StreamTransport(): Already instantiated!", LoggerLevel.ERROR);
                return;
            }
            Logs.AddFormat("StreamTransport(): Init with numberOfReconnections={0}, startSendBufferSize={1}, startReceiveBufferSize={2}, socketReceiveDataSize={3}, sleepTime={4}, tasksBufferSize={5}, pingInterval={6}, metricsUpdateInterval={7}udpPingInterval={8}, sendStandbyInterval={9}, disconnectAfterSendStandby={10}",
                           LoggerLevel.INFO,
                           numberOfReconnections, startSendBufferSize, startReceiveBufferSize, socketReceiveDataSize, sleepTime, tasksBufferSize, pingInterval, metricsUpdateInterval, udpPingInterval, sendStandbyInterval, disconnectAfterSendStandby
                          );
            // main and udp must be non-null, since their Deserialize methods are bound as receive
            // callbacks below.
            this.main = main;
            this.udp = udp;

            instance = this;

            // Buffers come first because the channel constructors take them as arguments.
            socketSendBuffer = new Amf3SendStreamTransportBuffer(startSendBufferSize, null);
            socketReceiveBuffer = new Amf3ReceiveStreamTransportBuffer(main.Deserialize, startReceiveBufferSize, null);

            isSocketConnected = isDatagramConnected = false;
            countSocketReconnections = 0;
            countDatagramReconnections = 0;

            this.numberOfReconnections = numberOfReconnections;

            socket = new ThreadStreamSocket(socketSendBuffer, socketReceiveBuffer, socketReceiveDataSize, sleepTime, tasksBufferSize, pingInterval, metricsUpdateInterval, sendStandbyInterval, disconnectAfterSendStandby);
            // Events are wired once here; the handlers that publish GlobalEvents do so through
            // InvokeOnMainThread.
            socket.Connected += OnConnected;
            socket.Disconnected += OnDisconnected;
            socket.Reconnecting += OnReconnecting;
            socket.Ping += OnPing;
            socket.Error += OnSocketError;

            datagramSendBuffer = new Amf3SendStreamTransportBuffer(startSendBufferSize, null);
            datagramReceiveBuffer = new Amf3ReceiveStreamTransportBuffer(udp.Deserialize, startReceiveBufferSize, null);

            // UDP reuses socketReceiveDataSize, sleepTime, tasksBufferSize and
            // metricsUpdateInterval, but takes udpPingInterval and no standby settings.
            datagram = new ThreadStreamUDP(datagramSendBuffer, datagramReceiveBuffer, socketReceiveDataSize, sleepTime, tasksBufferSize, udpPingInterval, metricsUpdateInterval);
            udpInfo = null;
            datagram.Connected += OnDatagramConnected;
            datagram.Disconnected += OnDatagramDisconnected;
            datagram.Reconnecting += OnDatagramReconnecting;
            datagram.Error += OnDatagramError;
            datagram.Ping += OnUDPPing;
            disableDatagram = false;

            metricsArgs = new StreamTransportMetricsArgs();
            tcpReader = null;
            udpReader = null;
        }

        /// <summary>
        /// Send command by TCP or UDP socket.
        /// </summary>
        public int Send(StreamCommand command, bool useUDP = false) {
            // Returns -2 while a replay runs and -1 if the chosen handler is not handshaked;
            // otherwise it returns the AddCommand result.
            if (tcpReader != null || udpReader != null) {
                return -2;
            }
            if (useUDP) {
                if (!udp.IsHandshaked) {
                    Logs.Add("StreamTransport.Send(): UDP Socket already disconnected! Use Connect", LoggerLevel.WARNING);
                    return -1;
                }

                return datagram.AddCommand(command);
            } else {
                if (!main.IsHandshaked) {
                    Logs.Add("StreamTransport.Send(): TCP Socket already disconnected! Use Connect", LoggerLevel.WARNING);
                    return -1;
                }
                return socket.AddCommand(command);
            }
        }

        /// <summary>
        /// TCP socket will ping server every 3 sec by default. UDP connection ping every 3 seconds by default.
        /// </summary>
        public bool PingEnabled {
            // Reads only the TCP setting, while the setter writes both channels.
            get {
                return socket.PingEnabled;
            }
            set {
                socket.PingEnabled = value;
                datagram.PingEnabled = value;
            }
        }

        /// <summary>
        /// Free module sources.
        /// </summary>
        public void Dispose() {
            // Disposes both channels, then drops the references; the singleton is cleared only if
            // it is this instance.
            if (socket != null) {
                socket.Dispose();
            }

            if (datagram != null) {
                datagram.Dispose();
            }

            socketSendBuffer = null;
            socketReceiveBuffer = null;
            socket = null;

            datagramSendBuffer = null;
            datagramReceiveBuffer = null;
            datagram = null;

            if (instance == this) {
                instance = null;
            }
        }

        /// <summary>
        /// Replays the TCP dump into a new receive buffer that calls onReadSend. It requires a
        /// DumpFileName, no replay running and no TCP connection. The scale given here is also used
        /// by a later ReadDatagramDump.
        /// </summary>
        public void ReadSocketDump(Action<Amf3Parser, byte[], int, int> onReadSend, Action onReadEnd = null, bool notWait = false, float scale = 1f, int startBufferSize = 16 * 1024) {
            if (socket == null || socket.DumpFileName == null) {
                return;
            }
            if (tcpReader != null || udpReader != null) {
                return;
            }
            if (main.IsHandshaked || isSocketConnected) {
                Logs.Add("StreamTransport.Connect(): Already connected! Use Disconnect", LoggerLevel.WARNING);
                return;
            }

            this.scale = scale;

            if (tcpReader == null) {
                // Published on the calling thread, whereas Connect dispatches it to the main
                // thread.
                GlobalEvents.GetEvent<StreamTransportConnecting>().Publish();

                var buffer = new Amf3ReceiveStreamTransportBuffer(onReadSend, startBufferSize, null);

                tcpReader = new PrideRen.NetModule.StreamSocket.DumpReader(socket.DumpFileName, buffer, socketReceiveBuffer, notWait, scale, 32768);
                // On end, clears both connection flags and publishes Disconnecting then
                // Disconnected on the main thread. It then calls onReadEnd and clears tcpReader,
                // so Send and Connect work again.
                tcpReader.End += () => {
                    isTransportConnected = false;
                    isSocketConnected = false;

                    BaseThreadDispatcher.Current.InvokeOnMainThread(()=>{
                        GlobalEvents.GetEvent<StreamTransportDisconnecting>().Publish();
                        GlobalEvents.GetEvent<StreamTransportDisconnected>().Publish();
                    });

                    if (onReadEnd != null) {
                        onReadEnd();
                    }

                    tcpReader = null;
                };
            }
        }

        /// <summary>
        /// Unlike the TCP replay, this checks neither tcpReader nor connection state, and its End
        /// handler only calls onReadEnd and clears udpReader.
        /// </summary>
        public void ReadDatagramDump(Action<Amf3Parser, byte[], int, int> onReadSend, Action onReadEnd = null, bool notWait = false, int startBufferSize = 16 * 1024) {
            if (datagram == null || datagram.DumpFileName == null) {
                return;
            }
            if (udpReader != null) {
                return;
            }

            if (udpReader == null) {
                var buffer = new Amf3ReceiveStreamTransportBuffer(onReadSend, startBufferSize, null);

                udpReader = new PrideRen.NetModule.StreamSocket.DumpReader(datagram.DumpFileName, buffer, datagramReceiveBuffer, notWait, scale, 32768);
                udpReader.End += () => {
                    if (onReadEnd != null) {
                        onReadEnd();
                    }

                    udpReader = null;
                };
            }
        }

        /// <summary>
        /// Connect TCP & UDP connections.
        /// </summary>
        public void Connect(string env, string cid, string ccid, string key, string lang, string platform,
                            string tcpConnectionInfo, string udpConnectionInfo, bool continueDump = false
                           ) {
            if (tcpReader != null || udpReader != null) {
                return;
            }
            if (main.IsHandshaked || isSocketConnected) {
                Logs.Add("StreamTransport.Connect(): Already connected! Use Disconnect", LoggerLevel.WARNING);
                return;
            }

			BaseThreadDispatcher.Current.InvokeOnMainThread(()=> {
				GlobalEvents.GetEvent<StreamTransportConnecting>().Publish();
			});

            // Enables the reconnect handlers until Disconnect clears it.
            isTransportConnected = true;

            DisableUDPReconnects = false;
            countSocketReconnections = 0;
            countDatagramReconnections = 0;

            // TCP connection info
            ConnectionInfo ci = ConnectionInfo.ParseSocketInfo(tcpConnectionInfo);
            // Marked before the connect finishes, so a second Connect is refused in the meantime.
            isSocketConnected = true;
            socketInfo = ci;

            socketEnter = new EnterStreamCommand(env, cid, ccid, key, lang, platform);
            // Reset must come before the enter command is queued, since a reset afterwards would
            // drop it.
            socket.Reset();
            socket.AddCommand(socketEnter);
            socket.Connect(ci, new PingStreamCommand(), continueDump);

            // UDP connection info
            udpInfo = udpConnectionInfo;
            datagramEnter = new EnterStreamCommand(env, cid, ccid, key, lang, platform);
            continueDumpDatagram = continueDump;
        }

        /// <summary>
        /// Connect UDP connection.
        /// </summary>
        public void DatagramConnect() {
            if (tcpReader != null || udpReader != null) {
                return;
            }
            // Requires a handshaked TCP session from Connect, because Disconnect clears udpInfo.
            if (!main.IsHandshaked || string.IsNullOrEmpty(udpInfo) || datagramEnter == null) {
                Logs.Add("StreamTransport.DatagramConnect(): Socket already not connected! Use Connect", LoggerLevel.WARNING);
                return;
            }
            if (isDatagramConnected) {
                Logs.Add("StreamTransport.DatagramConnect(): Already connected! Use Disconnect", LoggerLevel.WARNING);
                return;
            }
            if (string.IsNullOrEmpty(udpInfo)) {
                Logs.Add("StreamTransport.DatagramConnect(): Empty udpInfo", LoggerLevel.WARNING);
                return;
            }
            if (disableDatagram) {
                Logs.Add("StreamTransport.DatagramConnect(): datagram was disabled!", LoggerLevel.WARNING);
                return;
            }

            // Set before connecting so the catch block can roll it back.
            isDatagramConnected = true;
            datagram.Reset();
            try {
                datagram.Connect(ConnectionInfo.ParseSocketInfo(udpInfo), datagramEnter, new PingStreamCommand(), continueDumpDatagram);
            } catch (Exception e) {
                // Rolls back the flag and tears down the partial connection; the error is logged,
                // not thrown.
                isDatagramConnected = false;
                datagram.Disconnect();
                Logs.AddFormat("StreamTransport.DatagramConnect(): Exception in Connect, udpInfo = {0}", LoggerLevel.ERROR, udpInfo);
                Logs.Add(e);
            }
        }

        /// <summary>
        /// Disconnect TCP & UDP connections.
        /// </summary>
        public void Disconnect() {
            // While replaying, Disconnect only breaks the readers, and their End handlers do the
            // cleanup.
            if (tcpReader != null || udpReader != null) {
                if (tcpReader != null) {
                    tcpReader.Break();
                }
                if (udpReader != null) {
                    udpReader.Break();
                }
                return;
            }

			BaseThreadDispatcher.Current.InvokeOnMainThread(() => {
				GlobalEvents.GetEvent<StreamTransportDisconnecting>().Publish();
			});

            // Stops OnReconnecting and OnDatagramReconnecting from retrying.
            isTransportConnected = false;

            if (socket != null && isSocketConnected) {
                socket.Disconnect();
            }

            if (datagram != null && isDatagramConnected) {
                datagram.Disconnect();
            }
            // DatagramConnect then refuses until the next Connect.
            udpInfo = null;
        }

        /// <summary>
        /// Connect "Pretty Metrics" to socket. 
        /// </summary>
        public void UseMetrics(bool enabled) {
            // Enabling twice adds the handlers twice, so each true needs a matching false.
            if (enabled) {
                socket.Metrics += OnTCPMetrics;
                datagram.Metrics += OnUDPMetrics;
            } else {
                socket.Metrics -= OnTCPMetrics;
                datagram.Metrics -= OnUDPMetrics;
            }
        }

        private void OnSocketError(Exception exception, SocketError socketError) {
            // A connect that failed raises only Error.
            if (!isSocketSession) {
                // Outside a session the flag is cleared, so Connect may be called again.
                isSocketConnected = false;
            }
            BaseThreadDispatcher.Current.InvokeOnMainThread(()=>{
                GlobalEvents.GetEvent<StreamTransportError>().Publish(exception);
            });
        }

        /// <summary>
        /// Handle socket reconnecting.
        /// </summary>
        private void OnReconnecting() {
            // Re-queues the enter command while within numberOfReconnections; 0 never retries.
            // With 2, the first two callbacks retry and the third resets the socket.
            // A session ended by Disconnect is not reconnected.
            if (isTransportConnected && countSocketReconnections < numberOfReconnections) {
                countSocketReconnections++;

                isSocketConnected = true;
                socket.AddCommand(socketEnter);
                // Passes true for the flag that Connect receives as continueDump.
                socket.Connect(socketInfo, new PingStreamCommand(), true);
            } else if (!isSocketConnected) {
                // Skipped when Connect was called since the drop: the reset would drop its enter.
                socket.Reset(); // for reconnect callback fire
            }
        }

        private void OnDatagramError(Exception exception) {
            // Raised where a bind failed or a datagram session ended.
            isDatagramConnected = false;
			// Clearing isDatagramConnected lets DatagramConnect run again, unless disableDatagram
			// is set.
			BaseThreadDispatcher.Current.InvokeOnMainThread(()=>{
				GlobalEvents.GetEvent<StreamTransportUDPError>().Publish (exception);
			});
        }

        /// <summary>
        /// Handle datagram reconnecting.
        /// </summary>
        private void OnDatagramReconnecting() {
            // The retry branch only counts and marks UDP connected; it makes no connect call
            // itself. With the limit of 3, callbacks one to three retry, and the fourth
            // disconnects and sets disableDatagram.
            if (isTransportConnected && (!DisableUDPReconnects && countDatagramReconnections < DatagramReconnectionNumber) && isSocketConnected) { //TCP connection is required condition of UDP reconnecting
                countDatagramReconnections++;
                isDatagramConnected = true;
            } else {
                datagram.Disconnect();
                datagram.Reset(); // for reconnect callback fire

                // Other failures, such as lost TCP, disconnect without disabling UDP while the
                // count is under the limit.
                if (countDatagramReconnections >= DatagramReconnectionNumber) {
                    disableDatagram = true;
                }
                Logs.Add("StreamTransport.OnDatagramReconnecting(): Disconnect on reconnecting", LoggerLevel.WARNING);
            }
        }

        /// <summary>
        /// Handle response from server ping request.
        /// </summary>
        private void OnPing(StreamCommand ping) {
			// Forwards the ping reply command to subscribers on the main thread.
			BaseThreadDispatcher.Current.InvokeOnMainThread(()=>{
				GlobalEvents.GetEvent<StreamTransportPing>().Publish(ping);
			});
        }

        /// <summary>
        /// Handle response from server ping request.
        /// </summary>
        private void OnUDPPing(StreamCommand ping) {
			BaseThreadDispatcher.Current.InvokeOnMainThread(()=>{
				GlobalEvents.GetEvent<StreamTransportUDPPing>().Publish(ping);
			});
        }

        /// <summary>
        /// metricsArgs is read when the dispatched action runs, so the published copy holds both
        /// halves as they are then, including the last UDP values.
        /// </summary>
        private void OnTCPMetrics(long maxUpdateTime, double sendSpeed, double receiveSpeed, int maxCountSentCommands) {
            metricsArgs.socketMaxUpdateTime = maxUpdateTime;
            metricsArgs.socketReceiveSpeed = receiveSpeed;
            metricsArgs.socketSendSpeed = sendSpeed;
            metricsArgs.socketMaxCountSentCommands = maxCountSentCommands;

            BaseThreadDispatcher.Current.InvokeOnMainThread(()=>{
                GlobalEvents.GetEvent<StreamTransportMetrics>().Publish(metricsArgs);
            });
        }

        /// <summary>
        /// Fills the UDP half of the shared struct; the TCP half keeps its last values.
        /// </summary>
        private void OnUDPMetrics(long maxUpdateTime, double sendSpeed, double receiveSpeed, int maxCountSentCommands) {
            metricsArgs.datagramMaxUpdateTime = maxUpdateTime;
            metricsArgs.datagramReceiveSpeed = receiveSpeed;
            metricsArgs.datagramSendSpeed = sendSpeed;
            metricsArgs.datagramMaxCountSentCommands = maxCountSentCommands;

            BaseThreadDispatcher.Current.InvokeOnMainThread(()=>{
                GlobalEvents.GetEvent<StreamTransportMetrics>().Publish(metricsArgs);
            });
        }
    }
}
