/*
 * Runs one client connection to the Lua server over a ThreadStreamSocket, with AMF3 send and
 * receive buffers that share one optional CompressionProcessor. Connect queues an
 * EnterStreamCommand and opens the socket. OnReconnecting reuses the stored enter command and
 * connectionInfo for up to numberOfReconnections further attempts. Decoded incoming trees go to
 * handler.OnDeserialize, and ping, error and metrics callbacks are republished as GlobalEvents
 * through the main-thread dispatcher. While a DumpReader replay is active, Send returns -2 and
 * Connect and Disconnect return at once.
 */
using System;
using PrideRen;
using System.Net.Sockets;
using PrideRen.NetModule.StreamLuasrv.Ionic.Zlib;
using PrideRen.NetModule.StreamLuasrv.Compression;
using PrideRen.StreamSerialization;
using PrideRen.StreamSerialization.TreeNodeContainer;
using PrideRen.StreamSerialization.Amf3Serialization;
using PrideRen.NetModule.StreamSocket;
using PrideRen.Net;
using PrideRen.Threading;
using PrideRen.EventModel;

namespace PrideRen.NetModule.StreamLuasrv
{
    /// <summary>
    /// Модуль работы с луасервером через srv
    /// </summary>
    public partial class StreamLuasrv : IModule, IDisposable
    {
        /// <summary>
        /// Указатель на единственный экземпляр
        /// </summary>
        static StreamLuasrv instance;

        /// <summary>
        /// IsHandshaked gates both Send and Connect. OnDeserialize is bound as the receive buffer's
        /// callback in the constructor.
        /// </summary>
        public interface IHandler
        {
            /// <summary>
            /// Проверяет соединение с сервером в рантайме
            /// </summary>
            bool IsHandshaked { get; }
            /// <summary>
            /// Called from the receive buffer's Deserialize with each decoded tree. Exceptions
            /// thrown here are caught and logged there.
            /// </summary>
            void OnDeserialize(TreeNode treeNode);
        }

        private IHandler handler;
        private ThreadStreamSocket socket;

        private Amf3SendStreamLuasrvBuffer socketSendBuffer;
        private Amf3ReceiveStreamLuasrvBuffer socketReceiveBuffer;

        /// <summary>
        /// Built in Connect and queued again before every reconnection attempt, so each new link
        /// opens with the same enter data.
        /// </summary>
        private StreamCommand socketEnter;

        /// <summary>
        /// Kept so each reconnection connects to the same server.
        /// </summary>
        private ConnectionInfo connectionInfo;

        /// <summary>
        /// Set by Connect and by each reconnection attempt, and cleared by OnSocketError outside a
        /// session. It blocks a second Connect, decides whether Disconnect acts, and decides
        /// whether OnReconnecting resets the socket once attempts are used up.
        /// </summary>
        private bool isSocketConnected;
        private readonly int numberOfReconnections;
        /// <summary>
        /// Reset to 0 by Connect. With numberOfReconnections 2, the first two OnReconnecting calls
        /// reconnect and the third takes the else branch.
        /// </summary>
        private int countSocketReconnections;

        /// <summary>
        /// One object reused for every metrics publish.
        /// </summary>
        private StreamLuasrvMetricsArgs metricsArgs;

        /// <summary>
        /// Reads 1 when no replay is running; setting it then has no effect.
        /// </summary>
        public float ReadScale {
            get { return (reader == null) ? 1f : reader.Scale; }
            set { if (reader != null) reader.Scale = value; }
        }

        public long ReceivedBytes { get { return socket.ReceivedBytes; } }

		public long SentBytes { get { return socket.SentBytes; } }

        private CompressionProcessor processor;

        /// <summary>
        /// These four counters come from the compression processor and read -1 when compression is
        /// off.
        /// </summary>
        public long SizeAfterCompressing {
            get {
                if (processor != null)
                    return processor.SizeAfterCompressing;
                return -1;
            }
        }

        public long SizeAfterDecompressing { 
            get {
                if (processor != null)
                    return processor.SizeAfterDecompressing;
                return -1;
            } 
        }

        public long SizeBeforeCompressing { 
            get {
                if (processor != null)
                    return processor.SizeBeforeCompressing;
                return -1;
            }
        }
        
        public long SizeBeforeDecompressing { 
            get {
                if (processor != null)
                    return processor.SizeBeforeDecompressing;
                return -1;

            } 
        }

        /// <summary>
        /// These two flags turn on the hex dumps in the send and receive buffers; they read false
        /// once Dispose has cleared the buffers.
        /// </summary>
        public bool IsSocketDebugSend { 
            get { return socketSendBuffer != null && socketSendBuffer.IsDebug; } 
            set { if (socketSendBuffer != null) socketSendBuffer.IsDebug = value; }
        }

        public bool IsSocketDebugReceive {
            get { return socketReceiveBuffer != null && socketReceiveBuffer.IsDebug; } 
            set { if (socketReceiveBuffer != null) socketReceiveBuffer.IsDebug = value; }
        }

        /// <summary>
        /// Null or empty turns dumping off; otherwise ".tcp" is appended, so "session" becomes
        /// "session.tcp". ReadDump reads this name back from the socket, so it must be set first.
        /// </summary>
        public string DumpFileName {
            set {
                if (string.IsNullOrEmpty(value))
                    socket.DumpFileName = null;
                else
                    socket.DumpFileName = value + ".tcp";
            }
        }

        /// <summary>
        /// Logs an error but still returns null when no instance exists.
        /// </summary>
        public static StreamLuasrv Get { 
            get {
                if (instance == null)
                    Logs.Add("StreamLuasrv.Get(): not instantiated!", LoggerLevel.ERROR);
                return instance;
            }
        }
        
        /// <summary>
        /// Ctor
        /// </summary>
        public StreamLuasrv(StreamLuasrv.IHandler handler, 
                       int numberOfReconnections = 0, 
                       int startSendBufferSize = 32 * 1024,
                       int startReceiveBufferSize = 32 * 1024,
                       int socketReceiveDataSize = 32 * 1024,
                       int sleepTime = 10,
                       int tasksBufferSize = 100,
                       int pingInterval = 3000, 
                       int metricsUpdateInterval = 1000,
                       bool useCompression = false
                       ) 
        {
            // A second construction stops here and leaves that object without socket or buffers;
            // instance keeps pointing to the first one.
            if (instance != null) {
                Logs.Add("StreamLuasrv(): Already instantiated!", LoggerLevel.ERROR);
                return;
            }

            Logs.AddFormat("StreamLuasrv(): Init with numberOfReconnections={0}, startSendBufferSize={1}, startReceiveBufferSize={2}, socketReceiveDataSize={3}, sleepTime={4}, tasksBufferSize={5}, pingInterval={6}, metricsUpdateInterval={7}, useCompression={8}",
                          LoggerLevel.INFO,
                          numberOfReconnections,
                          startSendBufferSize,
                          startReceiveBufferSize,
                          socketReceiveDataSize,
                          sleepTime,
                          tasksBufferSize,
                          pingInterval,
                          metricsUpdateInterval,
                          useCompression
            );

            instance = this;

            // The same processor goes to both buffers, so the Size counters cover both directions.
            processor = useCompression ? new CompressionProcessor(CompressionLevel.Default) : null;
            this.handler = handler;

            socketSendBuffer = new Amf3SendStreamLuasrvBuffer(startSendBufferSize, processor);
            // handler.OnDeserialize is read here, so handler must be non-null.
            socketReceiveBuffer = new Amf3ReceiveStreamLuasrvBuffer(handler.OnDeserialize, startReceiveBufferSize, processor);

            isSocketConnected = false;
            
            countSocketReconnections = 0;
            this.numberOfReconnections = numberOfReconnections;
            
            socket = new ThreadStreamSocket(socketSendBuffer, socketReceiveBuffer,
                                            socketReceiveDataSize, sleepTime, tasksBufferSize, pingInterval, metricsUpdateInterval);

            // Подписка ссылок на методы на события
            socket.Connected += OnConnected;
            socket.Disconnected += OnDisconnected;
            socket.Reconnecting += OnReconnecting;
            socket.Ping += OnPing;
            socket.Error += OnSocketError;

            // Created after the socket, so metrics events need it only once UseMetrics subscribes.
            metricsArgs = new StreamLuasrvMetricsArgs();
        }

        /// <summary>
        /// Инициализация модуля
        /// </summary>
        /// <returns>Успешность инициализации</returns>
        public bool Init()
        {
            // All setup happens in the constructor.
            return true;
        }

        /// <summary>
        /// Отправить запрос на сервер
        /// </summary>
        /// <param name="command">Сериализуемый объект</param>
        /// <returns>
        /// Идентификатор запроса
        /// -1 - ошибка сокета
        /// -2 - Включен режим чтения из файла
        /// </returns>
        public int Send(StreamCommand command)
        {
            // Returns -2 during replay, -1 when the handler is not handshaked, and otherwise the
            // socket's command id.
            if (reader != null)
                return -2;

            if (!handler.IsHandshaked)
            {
                Logs.Add("StreamLuasrv.Send(): TCP Socket already disconnected! Use Connect", LoggerLevel.WARNING);
                return -1;
            }
            return socket.AddCommand(command);
        }
        
        public bool PingEnabled {
            get { return socket.PingEnabled; }
            set { socket.PingEnabled = value; }
        }

        public void ForcePing() {
            socket.ForcePing();
        }

        /// <summary>
        /// Закрывает все связанные с TCP Socket объекты
        /// </summary>
        public void Dispose()
        {
            // instance is cleared only when it is this object, so disposing a rejected duplicate
            // leaves the live singleton in place.
            if (socket != null)
                socket.Dispose();

            socketSendBuffer = null;
            socketReceiveBuffer = null;
            socket = null;
            reader = null;
            if (instance == this)
                instance = null;
        }

        public void ReadDump(
            Action<TreeNode> onReadSend,
            Action onReadEnd = null,
            bool notWait = false,
            float scale = 1f,
            int startBufferSize = 1024 * 16
            )
        {
            // Replay needs a dump file name on the socket and no replay already running.
            if (socket == null || socket.DumpFileName == null) return;

            if (reader != null) return;

            if (reader == null) {
                // Send records are dumped as sent, so the replay buffer inflates them as the session
                // did.
                var buffer = new Amf3ReceiveStreamLuasrvBuffer(onReadSend, startBufferSize, processor == null ? null : new CompressionProcessor(CompressionLevel.Default));
                // The reader gets the replay buffer for send records and the live receive buffer,
                // along with the notWait and scale settings.
                reader = new DumpReader(socket.DumpFileName, buffer, socketReceiveBuffer, notWait, scale);
                // onReadEnd runs before reader is cleared. Clearing it re-enables Send, Connect
                // and Disconnect and allows another ReadDump.
                reader.End += () => {
                    if (onReadEnd != null) onReadEnd();
                    reader = null;
                };
            }
        }

        private DumpReader reader;

        public void Connect(string env, string cid, string key, string lang, string platform, ConnectionInfo connectionInfo)
        {
            if (reader != null)
                return;

            // Either flag blocks a new Connect. isSocketConnected covers the span before the
            // handshake completes.
            if (handler.IsHandshaked || isSocketConnected)
            {
                Logs.Add("StreamLuasrv.Connect(): Already connected! Use Disconnect", LoggerLevel.WARNING);
                return;
            }

            // Like every GlobalEvents publish here, this goes through the main-thread dispatcher.
            BaseThreadDispatcher.Current.InvokeOnMainThread(() => GlobalEvents.GetEvent<StreamLuasrvConnecting>().Publish());

            // A fresh Connect restores the full reconnection budget.
            countSocketReconnections = 0;
            isSocketConnected = true;
            socketEnter = new EnterStreamCommand(env, cid, key, lang, platform);
            this.connectionInfo = connectionInfo;

            // The enter command is queued after the reset and before Connect, so the reset does
            // not drop it. continueDump is false here but true on reconnection.
            socket.Reset();
            socket.AddCommand(socketEnter);
            socket.Connect(connectionInfo, new PingStreamCommand(), continueDump: false);
        }

        public void Disconnect()
        {
            if (reader != null) return;

            // Disconnecting is published even when there is no connection to close.
            BaseThreadDispatcher.Current.InvokeOnMainThread(() => GlobalEvents.GetEvent<StreamLuasrvDisconnecting>().Publish());

            if (socket != null && isSocketConnected)
            {
                // A session ended here is not reconnected.
                countSocketReconnections = numberOfReconnections;
                // Runs only when a connection was started or is being retried.
                socket.Disconnect();
            }
        }

        /// <summary>
        /// Delegate subscription is additive, so enabling twice makes OnMetrics run twice per tick,
        /// and each disable removes one subscription.
        /// </summary>
        public void UseMetrics(bool enabled) {
                if (enabled) {
                    socket.Metrics += OnMetrics;
                } else {
                    socket.Metrics -= OnMetrics;
                }
        }

        private void OnSocketError(Exception exception, SocketError socketError)
        {
            // A connect that failed raises only Error.
            if (!isSocketSession)
                isSocketConnected = false;
            // The exception is published whether or not the session flag is set.
            BaseThreadDispatcher.Current.InvokeOnMainThread(() => GlobalEvents.GetEvent<StreamLuasrvError>().Publish(exception));
        }

        private void OnReconnecting()
        {
            // Each attempt requeues socketEnter and reconnects to the stored connectionInfo with
            // continueDump true.
            if (countSocketReconnections < numberOfReconnections) {
                countSocketReconnections++;
                isSocketConnected = true;
                socket.AddCommand(socketEnter);
                socket.Connect(connectionInfo, new PingStreamCommand(), continueDump: true);
            } else if (!isSocketConnected)
                // Skipped when Connect was called since the drop: the reset would drop its enter.
                socket.Reset();
        }

        private void OnPing(StreamCommand ping)
        {
            // Forwards the socket's ping command to StreamLuasrvPing subscribers.
            BaseThreadDispatcher.Current.InvokeOnMainThread(() => GlobalEvents.GetEvent<StreamLuasrvPing>().Publish(ping));
        }

        private void OnMetrics(long maxUpdateTime, double sendSpeed, double receiveSpeed, int maxCountSentCommands)
        {
            // Copies the four socket figures into the shared args object before publishing it.
            metricsArgs.socketMaxUpdateTime = maxUpdateTime;
            metricsArgs.socketReceiveSpeed = receiveSpeed;
            metricsArgs.socketSendSpeed = sendSpeed;
            metricsArgs.socketMaxCountSentCommands = maxCountSentCommands;
            BaseThreadDispatcher.Current.InvokeOnMainThread(() => GlobalEvents.GetEvent<StreamLuasrvMetrics>().Publish(metricsArgs));
        }
    }
}
