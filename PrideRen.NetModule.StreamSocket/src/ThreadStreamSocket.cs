using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PrideRen.Net;
using PrideRen.Net.AddressDiscovery;

namespace PrideRen.NetModule.StreamSocket {
    /// <summary>
    /// Класс рализующий работу с сетью из отдельного потока средствами класса Socket (TCP)
    /// </summary>
    public sealed class ThreadStreamSocket : IDisposable, IPingPerformer {
        /// <summary>
        /// Время ожидания отправки и приема данных из сокета в ms
        /// </summary>
        private const int SendReceiveTimeout = 3000;
        /// <summary>
        /// Обработчик события ConnectedEventHandler
        /// </summary>
        public event Action Connected;
        /// <summary>
        /// Обработчик события ReconnectingEventHandler
        /// </summary>
        public event Action Reconnecting;
        /// <summary>
        /// Обработчик события DisconnectedEventHandler
        /// </summary>
        public event Action Disconnected;
        /// <summary>
        /// Обработчик события ErrorEventHandler
        /// </summary>
        public event Action<Exception, SocketError> Error;
        /// <summary>
        /// Обработчик события PingEventHandler
        /// </summary>
        public event Action<StreamCommand> Ping;
        /// <summary>
        /// Обработчик события MetricsEventHandler
        /// </summary>
        public event Action<long, double, double, int> Metrics;
        /// <summary>
        /// Возвращает или задает имя файла для записи дампов сокетного потока
        /// </summary>
        public string DumpFileName {
            get {
                return dumpFileName;
            }
            set {
                if (!string.IsNullOrEmpty(value)) {
                    Logs.Add("ThreadStreamSocket: set dumpFileName = " + value, LoggerLevel.INFO);
                } else {
                    Logs.Add("ThreadStreamSocket: reset dumpFileName", LoggerLevel.INFO);
                }
                // The dump file is opened when a session starts, so a new name takes effect only
                // on the next connection.
                if (isConnected) {
                    Logs.Add("ThreadStreamSocket: updating dumpFileName whem socket is connected, changes may not apply", LoggerLevel.ERROR);
                }
                dumpFileName = value;
            }
        }
        /// <summary>
        /// Возвращает байт получаемых данных
        /// </summary>
        public long ReceivedBytes {
            get { return receivedBytes; }
        }
        /// <summary>
        /// Возвращает байт отправляемых данных
        /// </summary>
        public long SentBytes {
            get { return sentBytes; }
        }
        /// <summary>
        /// Возвращает или задает вкл/выкл пинга соединения
        /// </summary>
        public bool PingEnabled {
            get { return pingEnabled; }
            set { pingEnabled = value; }
        }
        /// <summary>
        /// Принудительный запуск пинга
        /// </summary>
        public void ForcePing() {
            pingForced = true;
        }
        /// <summary>
        /// Освобоение ресурсов и закрытие сокетного потока (поток завершается сам)
        /// </summary>
        public void Dispose() {
            // Shutdown is cooperative. The flag ends both loops and Set wakes any pending wait, so
            // the thread exits within one iteration.
            if (!isRun) {
                return;
            }
            isRun = false;
            if (waitHandle != null) {
                waitHandle.Set();
            }
        }
        /// <summary>
        /// Инициализация и подключение сокетного потока
        /// </summary>
        /// <param name="connectionInfo">Инофрмация о соединении</param>
        /// <param name="pingCommand">Команда для отправки пинга (null - пинг не работает)</param>
        /// <param name="continueDump">Продолжать запись в скамп файл</param>
        public void Connect(ConnectionInfo connectionInfo, StreamCommand pingCommand, bool continueDump = false) {
            if (!isRun) {
                Logs.Add("ThreadStreamSocket.Connect(): socket thread not runned!", LoggerLevel.ERROR);
                return;
            }
            if (isConnected) {
                Logs.Add("ThreadStreamSocket.Connect(): socket thread already connected!", LoggerLevel.WARNING);
                return;
            }
            this.connectionInfo = connectionInfo;
            this.pingCommand = pingCommand;
            this.continueDump = continueDump;
            // Pinging starts disabled for each connection and must be enabled explicitly through
            // PingEnabled.
            pingEnabled = false;
            // This only flags the request. The socket thread notices it within sleepTime ms and
            // performs the actual connect.
            isConnected = true;
        }
        /// <summary>
        /// Дисконнект, стопим поток сокета
        /// </summary>
        public void Disconnect() {
            // Only the session ends here. The thread stays alive and Connect may be called again
            // afterwards.
            isConnected = false;
            if (waitHandle != null) {
                waitHandle.Set();
            }
        }
        /// <summary>
        /// Сбросить буффер отправки команд (буффер отправки и пинга)
        /// </summary>
        public void Reset() {
            sendTasks.Reset();
        }
        /// <summary>
        /// Сбросить невыполненные задачи из буффера отправки команд (процесс Reset)
        /// </summary>
        public void Clear() {
            sendTasks.Clear();
        }
        /// <summary>
        /// Добавляет команду в очередь отправки
        /// </summary>
        /// <param name="command">Команда для отправки</param>
        public int AddCommand(StreamCommand command) {
            // The sequence number is reset even when the command is rejected, because it is
            // assigned only when the packet is sent.
            command.seq = -1;	// Последовательность указывается в момент отсылки пакета
            if (!isRun) {
                Logs.Add("ThreadStreamSocket.AddSendTask(): socket thread not runned!", LoggerLevel.ERROR);
                return -1;
            }
            return sendTasks.Add(command);
        }
        /// <summary>
        /// Коструктор, создает и запускает экземпляр потока сокета (работа сокета в отдельном потоке)
        /// </summary>
        /// <param name="sendBuffer">Буффер под отсылаемые данные</param>
        /// <param name="receiveBuffer">Буффер под принимаемые данные</param>
        /// <param name="receiveDataSize">Размер буффера под принимаемый пакет байт</param>
        /// <param name="sleepTime">Таймаут работы потока сокета, ms (10ms дает 100cps)</param>
        /// <param name="tasksBufferSize">Размер буффера задач в очереди отправки</param>
        /// <param name="pingInterval">Таймаут отправки пинга, ms</param>
        /// <param name="metricsUpdateInterval">Интервал обновления метрик сетевого соединения, ms</param>
        /// <param name="sendStandbyInterval">Сколько ждать на остановке отсылки данных пока соединение просто сдуется, ms (0 - только логировать остановку отсылки данных)</param>
        /// <param name="disconnectAfterSendStandby">Раззрывать соединение по превышении sendStandbyInterval</param>
        public ThreadStreamSocket(
            StreamSocketBuffer sendBuffer,
            StreamSocketBuffer receiveBuffer,
            int receiveDataSize = 32768, int sleepTime = 10, int tasksBufferSize = 100,
            int pingInterval = SendReceiveTimeout,
            int metricsUpdateInterval = 1000,
            int sendStandbyInterval = 300000,
            bool disconnectAfterSendStandby = false
        ) {
            Logs.AddFormat("ThreadStreamSocket(): Init with receiveDataSize={0}, sleepTime={1} (equal {5} fps), tasksBufferSize={2}, pingInterval={3}, metricsUpdateInterval={4}", LoggerLevel.INFO,
                           receiveDataSize, sleepTime, tasksBufferSize, pingInterval, metricsUpdateInterval, 1000.0 / sleepTime);
            pingEnabled = false;
            this.pingInterval = pingInterval;
            this.sendStandbyInterval = sendStandbyInterval;
            this.disconnectAfterSendStandby = disconnectAfterSendStandby;
            this.sleepTime = sleepTime;
            this.receiveBuffer = receiveBuffer;
            receiveData = new byte[receiveDataSize];
            sendTasks = new SendTaskBuffer(tasksBufferSize, sendBuffer);
            this.metricsUpdateInterval = metricsUpdateInterval;
            // AutoReset means that each Set wakes one wait. A Set issued while the thread is busy
            // still cuts short its next wait.
            waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
            isRun = true;
            isConnected = false;
            // Запускаем поток
            socketThread = new Thread(DoingSocket) { Name = "StreamSocket" };
            socketThread.Start(connectionInfo);
        }
        private volatile EventWaitHandle waitHandle;
        /// <summary>
        /// Таймаут работы потока
        /// </summary>
        private readonly int sleepTime;

        /// <summary>
        /// Поток сокета
        /// </summary>
        private Thread socketThread;
        /// <summary>
        /// Флаг запуска потока сокета
        /// </summary>
        private volatile bool isRun;
        /// <summary>
        /// Флаг сосотояния соединения
        /// </summary>
        private volatile bool isConnected;

        /// <summary>
        /// Последний код ошибки, полученный из сокета
        /// </summary>
        private SocketError lastSocketError;

        private volatile int metricsUpdateInterval;

        #region Send data section
        /// <summary>
        /// Буффер задач на отправку
        /// </summary>
        private SendTaskBuffer sendTasks;
        #endregion

        /// <summary>
        /// Информация о соединении
        /// </summary>
        private volatile ConnectionInfo connectionInfo;

        #region Ping section
        /// <summary>
        /// Команда для отправки пинга
        /// </summary>
        private StreamCommand pingCommand;
        /// <summary>
        /// Флаг включения ping-а
        /// </summary>
        private volatile bool pingEnabled;
        /// <summary>
        /// Интервал отправки пинга
        /// </summary>
        private readonly long pingInterval;
        /// <summary>
        /// Флаг принудительной отсылки пинга
        /// </summary>
        private volatile bool pingForced;
        #endregion

        //зачатки решения приоритетов и реконнекта
        private long sendStandbyInterval;
        private bool disconnectAfterSendStandby;

        #region Receive data section
        /// <summary>
        /// Буффер принятого пакета
        /// </summary>
        private StreamSocketBuffer receiveBuffer;
        /// <summary>
        /// Данные из буффера получаемого пакета
        /// </summary>
        private byte[] receiveData;
        #endregion

        //// Метрика
        /// <summary>
        /// Количество полученных байт
        /// </summary>
        private long receivedBytes;
        /// <summary>
        /// Количество отправленных байт
        /// </summary>
        private long sentBytes;

        #region Dump section
        /// <summary>
        /// Файл дампа сетевого потока
        /// </summary>
        private FileStream dumpFile;
        /// <summary>
        /// Имя файла дампа сетевого потока
        /// </summary>
        private volatile string dumpFileName;
        /// <summary>
        /// Буффер заголовка событий дампа сетевого потока
        /// </summary>
        private byte[] dumpHeaderBuffer;
        #endregion

        /// <summary>
        /// Смещение времени потока сокета от системного времени
        /// </summary>
        private long timeOffset;

        /// <summary>
        /// Продолжать запись в скамп файл
        /// </summary>
        private volatile bool continueDump;

        /// <summary>
        /// Метод потока, поток сокета
        /// </summary>
        /// <param name="parameters"></param>
        private void DoingSocket(object parameters) {
            try {
                Stopwatch runPing = new Stopwatch();
                Stopwatch runPingRecv = new Stopwatch();
                Stopwatch iterationTime = new Stopwatch();

                Stopwatch programTime = Stopwatch.StartNew();
                // Milliseconds since the Unix epoch at thread start, minus the stopwatch reading.
                // Adding programTime.ElapsedMilliseconds later gives a monotonic wall-clock-like
                // tick that system clock changes do not affect.
                timeOffset = (DateTime.Now.Ticks - ElmenexTime.ElmenexTime.UnixEpoch) / TimeSpan.TicksPerMillisecond - programTime.ElapsedMilliseconds;
                dumpHeaderBuffer = new byte[8 + 1];
                int metricsMaxSentCommands = 0;
                long metricsPing = 0;
                long metricsSentBytes = 0;
                long metricsReceivedBytes = 0;
                long metricsIterationTime = 0;
                long sendStandby = 0;

                // Работа сокета
                while (isRun) {
                    // Спим пока не дернут в сокет
                    if (!isConnected) {
                        waitHandle.WaitOne(sleepTime);
                        continue;
                    }
                    if (connectionInfo == null) {
                        Logs.Add("ThreadStreamSocket: connection not inited!", LoggerLevel.ERROR);
                        isConnected = false;
                        continue;
                    }
                    // Коннектимся в ТСР
                    Socket socket = Connect();
                    if (socket == null) {
                        Logs.Add("ThreadStreamSocket: can't create socket!", LoggerLevel.ERROR);
                        isConnected = false;
                        continue;
                    }
                    socket.NoDelay = true;
                    // Connected is raised on the socket thread before the buffers are cleared and
                    // the dump is opened. Handlers run synchronously and delay the session.
                    if (socket.Connected && Connected != null) {
                        Connected.Invoke();
                    }
                    // Чистим все буфера
                    receiveBuffer.Clear();
                    //пишем дампы, если надо
                    if (!string.IsNullOrEmpty(dumpFileName)) {
                        // Create truncates only on the first connect unless continueDump was
                        // passed. Later reconnects of the same instance always append. A file
                        // that cannot be opened is logged and the session runs undumped.
                        try {
                            dumpFile = File.Open(dumpFileName, continueDump ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
                            continueDump = true;
                        } catch (Exception ex) {
                            Logs.Add(ex);
                        }
                    }
                    // Обрабатываем сеанс сокета
                    while (socket.Connected && isRun && isConnected) {
                        iterationTime.Start();

                        try {
                            //шлем пинговую команду
                            SendPing(runPing);
                            //получаем время High Resolution Timer
                            if (Metrics != null) {
                                runPingRecv.Start();
                            }
                            // One tick per iteration is shared by the receive and send dump
                            // records, so both directions within one pass carry the same
                            // timestamp.
                            long tick = timeOffset + programTime.ElapsedMilliseconds;

                            //отсылка и прием
                            int sendCount;
                            // Because of short-circuiting, Send is skipped when Receive fails, and
                            // sendCount is only assigned when Receive succeeded. Both checks must
                            // pass to stay connected.
                            if (!Receive(socket, tick) || !Send(socket, tick, out sendCount)) {
                                Logs.AddFormat("ThreadStreamSocket.DoingSocket(): both Receive and Send failed, last error {0}, disconnecting", LoggerLevel.ERROR, lastSocketError);
                                if (Error != null) {
                                    Error(null, lastSocketError);
                                }
                                isConnected = false;
                                break;
                            }

                            //зачатки приоритетов, контроль отсылки
                            if (sendCount > 0) {
                                sendStandby = 0;
                            } else if (sendStandby == 0) {
                                sendStandby = tick + sendStandbyInterval;
                            }
                            if (sendStandby > 0 && tick > sendStandby) {
                                Logs.AddFormat("ThreadStreamSocket.DoingSocket(): send on standby for {0}ms", LoggerLevel.WARNING, sendStandbyInterval);
                                // The deadline is re-armed on the next idle pass, so the warning
                                // repeats every interval while sending stays idle, unless the
                                // connection is dropped.
                                sendStandby = 0;
                                if (disconnectAfterSendStandby) {
                                    if (Error != null) {
                                        Error(null, SocketError.TimedOut);
                                    }
                                    isConnected = false;
                                    break;
                                }
                            }

                            //метрика
                            if (Metrics != null) {
                                if (metricsMaxSentCommands < sendCount) {
                                    metricsMaxSentCommands = sendCount;
                                }
                                // The peak duration of a send/receive pass within the interval is
                                // reported as the ping value.
                                if (metricsPing < runPingRecv.ElapsedMilliseconds) {
                                    metricsPing = runPingRecv.ElapsedMilliseconds;
                                }
                                runPingRecv.Reset();
                            }
                        } catch (Exception e) {
                            Logs.Add("ThreadStreamSocket.DoingSocket(): disconnected!", LoggerLevel.FATAL);
                            Logs.Add(e);
                            if (Error != null) {
                                Error(e, lastSocketError);
                            }
                            isConnected = false;
                            break;
                        }

                        //отдыхаем
                        //здесь нужен sleepTime независимый от занятости потока
                        int timeout = sleepTime - (int)iterationTime.ElapsedMilliseconds;
                        if (timeout < 1) {
                            timeout = 1;
                        }
                        waitHandle.WaitOne(timeout);

                        //пишем метрику
                        if (Metrics != null) {
                            // Metrics are based on summed iteration time, wait included, rather
                            // than wall time. Rates are bytes over that span; for example, 5000
                            // bytes over 1000 ms gives 5000 B/s.
                            metricsIterationTime += iterationTime.ElapsedMilliseconds;
                            if (metricsIterationTime >= metricsUpdateInterval) {
                                double sec = metricsIterationTime * 0.001;
                                double sendSpeedBytes = (sentBytes - metricsSentBytes) / sec;
                                double recvSpeedBytes = (receivedBytes - metricsReceivedBytes) / sec;
                                Metrics(metricsPing, sendSpeedBytes, recvSpeedBytes, metricsMaxSentCommands);
                                metricsPing = 0;
                                metricsIterationTime = 0;
                                metricsSentBytes = sentBytes;
                                metricsReceivedBytes = receivedBytes;
                                metricsMaxSentCommands = 0;
                            }
                        }
                        iterationTime.Reset();
                    }
                    //закрываем файл
                    try {
                        if (dumpFile != null) {
                            dumpFile.Close();
                            dumpFile = null;
                        }
                    } catch (Exception ex) {
                        Logs.Add("ThreadStreamUDP.DoingSocket(): Exception at close a dump file!", LoggerLevel.FATAL);
                        Logs.Add(ex);
                    }
                    //закрулючка и дисконнект
                    try {
                        // Linger is set to 0 in PrepareConnection, so closing aborts rather than
                        // waiting for unsent data.
                        socket.Shutdown(SocketShutdown.Both);
                        socket.Disconnect(false);
                    } catch (Exception ex) {
                        Logs.Add("ThreadStreamSocket.DoingSocket(): Exception in Socket::Shutdown!", LoggerLevel.FATAL);
                        Logs.Add(ex);
                    }
                    //осовбождаем сокет
                    socket.Close();
                    socket = null;
                    //сообщаем о дисконнекте
                    if (Disconnected != null) {
                        Disconnected();
                    }
                    //если поток еще работает, сообщаем о переподключении
                    if (isRun && Reconnecting != null) {
                        Reconnecting();
                    }
                    //прекращаем считать пингу
                    runPing.Stop();
                }
            } catch (Exception exception) {
                Logs.Add("ThreadStreamSocket.DoingSocket(): Exception!", LoggerLevel.FATAL);
                Logs.Add(exception);
            } finally {
                //если сокет уже кокнулся, то освобождаем некоторые ресурсы
                DisposeThread();
            }
        }

        /// <summary>
        /// Метод отправки данных из потока
        /// </summary>
        private bool Send(Socket socket, long time, out int count) {
            count = 0;
            int sentByte = 0;
            int sendByte = 0;
            //все, что захочется отослать
            StreamSocketBuffer buff = sendTasks.sendBuffer;
            // At most capacity commands are sent per iteration, so a full queue cannot starve
            // receiving.
            while (count < sendTasks.capacity) {
                //получаем что-то для отправки
                StreamCommand command = sendTasks.RunNext();
                if (command == null) {
                    //ничего нет - уходим
                    break;
                }
                //проверяем валидность
                if (buff.Size < 1) {
                    continue;
                }

                //отсылаем
                byte[] data = buff.GetBuffer;
                int size = buff.Size;
                // A blocking send that is bounded by SendTimeout. The error code is stored in
                // lastSocketError so that the caller's Error event can report it.
                sendByte = socket.Send(data, 0, size, SocketFlags.None, out lastSocketError);
                sentByte += sendByte;

                //проверяем результат отправки
                if (lastSocketError != SocketError.Success) {
                    Logs.AddFormat("ThreadStreamSocket.Send(): Connection error {0} on command: {1}", LoggerLevel.ERROR, lastSocketError, command.GetType());
                    return false;
                }
                //sentData может быть пустым
                if (sendByte < 1) {
                    Logs.AddFormat("ThreadStreamSocket.Send(): Sent zero bytes on command: {0}", LoggerLevel.ERROR, command.GetType());
                    return false;
                }
                if (dumpFile != null) {
                    try {
                        // Each dump record is a 9-byte header: a direction byte, then the 64-bit
                        // millisecond tick in little-endian order, followed by the raw bytes.
                        dumpHeaderBuffer[0] = 0;//0 - send, 1 - recv
                        dumpHeaderBuffer[1] = (byte)time;
                        dumpHeaderBuffer[2] = (byte)(time >> 8);
                        dumpHeaderBuffer[3] = (byte)(time >> 16);
                        dumpHeaderBuffer[4] = (byte)(time >> 24);
                        dumpHeaderBuffer[5] = (byte)(time >> 32);
                        dumpHeaderBuffer[6] = (byte)(time >> 40);
                        dumpHeaderBuffer[7] = (byte)(time >> 48);
                        dumpHeaderBuffer[8] = (byte)(time >> 56);
                        dumpFile.Write(dumpHeaderBuffer, 0, 9);
                        dumpFile.Write(data, 0, size);
                    } catch (Exception ex) {
                        Logs.Add(ex);
                        CloseDumpAfterFailedWrite();
                    }
                }
                count++;
            }
            if (sentByte > 0) {
                // Interlocked is used because SentBytes may be read from other threads while this
                // thread adds to the counter.
                Interlocked.Add(ref sentBytes, sentByte);
            }
            return true;
        }
        /// <summary>
        /// Отсылка пинга с устройства
        /// </summary>
        /// <param name="runPing"></param>
        private void SendPing(Stopwatch runPing) {
            if (pingCommand == null) {
                return;
            }
            //если уже пингуем, то обновляем состояние таймера
            if (runPing.IsRunning) {
                //если выключили, то опускаемый
                if (!pingEnabled) {
                    runPing.Reset();
                    return;
                }
                //еще не пора - уходим
                long elapsedMs = runPing.ElapsedMilliseconds;
                // ForcePing bypasses the interval only while the timer is already running. The
                // flag stays set until the next ping actually goes out.
                if (elapsedMs < pingInterval && !pingForced) {
                    return;
                }
                //сбрасываем таймер и добавлем задание на отправку
                runPing.Reset();
                pingForced = false;
                // The ping goes through the normal send queue, so it is sent in this same
                // iteration's Send pass.
                AddCommand(pingCommand);
                if (Ping != null) {
                    Ping(pingCommand);
                }
                //запускаем пингтаймер
                runPing.Start();
            } else if (pingEnabled) {//если давно еще не пытались пинговать, то пинг вообще отсутствует, тогда запускаем таймер
                runPing.Start();
            }
        }

        private bool Receive(Socket socket, long time) {
            //пробуем получить, выясняем сколько
            // With nothing to read, a socket that still polls readable was closed by the peer;
            // the read below then returns 0 bytes or the error.
            if (socket.Available < 1 && !socket.Poll(0, SelectMode.SelectRead)) {
                return true;
            }
            // The byte counter is updated before the error check, so bytes from a failed read are
            // still counted.
            int recvByte = socket.Receive(receiveData, 0, receiveData.Length, SocketFlags.None, out lastSocketError);
            if (recvByte > 0) {
                Interlocked.Add(ref receivedBytes, recvByte);
            }
            if (lastSocketError != SocketError.Success) {
                Logs.AddFormat("ThreadStreamSocket.Receive(): Connection error {0}", LoggerLevel.ERROR, lastSocketError);
                return false;
            }
            if (recvByte < 1) {
                return false;
            }
            int receivedOffset = 0;
            // Taken from the buffer up front because a packet body may resume in this read after
            // its header arrived in an earlier one. The header branch refreshes it once a new
            // header is complete.
            int packetSize = receiveBuffer.GetPacketSize();
            while (receivedOffset < recvByte) {
                int dataLeft = recvByte - receivedOffset;
                //то заполняем буфер заголовка (4 байта)
                if (receiveBuffer.Size < StreamSocketBuffer.PACKET_START_OFFSET) {
                    // Only the bytes still missing from the 4-byte header are copied, capped by
                    // what is left in this read, so a header split across two reads is completed
                    // on the next call. Because receiveBuffer persists between calls, a partial
                    // packet survives across reads.
                    receivedOffset += receiveBuffer.AddToBuffer(receiveData, receivedOffset, Math.Min(StreamSocketBuffer.PACKET_START_OFFSET - receiveBuffer.Size, dataLeft));
                    if (receiveBuffer.Size < StreamSocketBuffer.PACKET_START_OFFSET) {
                        // Continuing here is only reached when dataLeft ran out, so the loop
                        // condition then ends the loop rather than spinning.
                        continue;
                    }
                    //Получаем размер получаемого пакета
                    packetSize = receiveBuffer.GetPacketSize();
                    //если пакет нулевой, то, наверно, это только пинг, а его кидать соответственно не нужно
                    if (packetSize == 0) {
                        receiveBuffer.Clear();
                    }
                } else {//если же заголовок уже получен, то начинаем заполнять тело пакета
                    //Сколько данных уже принято
                    int bufferSize = receiveBuffer.Size - StreamSocketBuffer.PACKET_START_OFFSET;
                    // сколько данных нужно принять чтоб завершить пакет
                    int dataNeed = packetSize - bufferSize;
                    // если принятых данных не хватает на весь пакет, берем сколько есть
                    if (dataNeed > dataLeft) {
                        dataNeed = dataLeft;
                    }
                    // Записываем данные около заголовка буфера
                    int copied = receiveBuffer.AddToBuffer(receiveData, receivedOffset, dataNeed);
                    receivedOffset += copied;
                    bufferSize += copied;
                    //Если пакет заполнен полностью, то...
                    if (bufferSize >= packetSize) {
                        if (bufferSize > packetSize) {
                            Logs.Add("ThreadStreamSocket.Receive(): Epic fail! Is receiveBuffer.Size > packetSize.", LoggerLevel.ERROR);
                        }
                        // The frame is dumped as it came, before Deserialize transforms the
                        // body in place.
                        if (dumpFile != null) {
                            try {
                                dumpHeaderBuffer[0] = 1;//0 - send, 1 - recv
                                dumpHeaderBuffer[1] = (byte)time;
                                dumpHeaderBuffer[2] = (byte)(time >> 8);
                                dumpHeaderBuffer[3] = (byte)(time >> 16);
                                dumpHeaderBuffer[4] = (byte)(time >> 24);
                                dumpHeaderBuffer[5] = (byte)(time >> 32);
                                dumpHeaderBuffer[6] = (byte)(time >> 40);
                                dumpHeaderBuffer[7] = (byte)(time >> 48);
                                dumpHeaderBuffer[8] = (byte)(time >> 56);
                                dumpFile.Write(dumpHeaderBuffer, 0, 9);
                                // The receive dump record holds the whole framed packet, 4-byte
                                // header included. The send record holds whatever the send buffer
                                // contained.
                                dumpFile.Write(receiveBuffer.GetBuffer, 0, receiveBuffer.Size);
                            } catch (Exception ex) {
                                Logs.Add(ex);
                                CloseDumpAfterFailedWrite();
                            }
                        }
                        //Десериализуем пакет в конкретную команду и добавляем а список задач
                        receiveBuffer.Deserialize();
                        receiveBuffer.Clear();
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// After a write failure, dumping stops for the rest of this session and the file is
        /// closed; Close releases the file even when its flush fails again.
        /// </summary>
        private void CloseDumpAfterFailedWrite() {
            try {
                dumpFile.Close();
            } catch (Exception) {
            }
            dumpFile = null;
        }
        /// <summary>
        /// Освобождает ресурсы при закрытии потока сокета
        /// </summary>
        private void DisposeThread() {
            // Once the thread is gone Connect and AddCommand refuse, and nothing sets the handle.
            isRun = false;
            waitHandle.Close();
            waitHandle = null;
            sendTasks = null;
            pingEnabled = false;
            socketThread = null;
            isConnected = false;
        }
        /// <summary>
        /// Подключение по socket
        /// </summary>
        private Socket Connect() {
            Socket socket = null;
            Exception lastException = null;
            IAsyncResult result = null;
            var addresses = AddressDiscoveryService.Discover(connectionInfo.Host);
            // Addresses are tried in discovery order. The first one that connects within the
            // timeout wins and the rest are not tried.
            for (int i = 0, count = addresses.Count; i < count; ++i) {
                var address = addresses[i];
                try {
                    var ipEndPoint = PrepareEndPoint(address);
                    socket = PrepareConnection(ipEndPoint);
                    // Асинхронно начинаем подключение
                    result = socket.BeginConnect(ipEndPoint, null, null);
                    // Ждем подключения не дольше SendReceiveTimeout
                    bool success = result.AsyncWaitHandle.WaitOne(SendReceiveTimeout, true);
                    if (!success) {
                        throw new SocketException((int)SocketError.TimedOut);
                    }
                    if (!socket.Connected) {
                        throw new SocketException((int)SocketError.NotConnected);
                    }
                } catch (Exception e) {
                    Logs.AddFormat("Failed to Connect by socket; explicitly Closing connection; Address = {0}, {1} of {2}", LoggerLevel.ERROR, address, i + 1, count);
                    Logs.Add(e);
                    lastException = e;
                    try {
                        if (socket != null) {
                            socket.Shutdown(SocketShutdown.Both);
                            socket.Close();
                        }
                    } catch (Exception se) {
                        Logs.Add("Exception in Socket::Shutdown", LoggerLevel.ERROR);
                        Logs.Add(se);
                        // An unconnected socket refuses Shutdown; it is closed all the same.
                        socket.Close();
                    }
                    socket = null;
                }
                // The wait handle is not closed: on .NET a connect that completes at once hands
                // out the shared handle of Task.CompletedTask, and closing that one makes every
                // later such connect fail.
                result = null;
                if (socket != null) {
                    break;
                }
            }
            // lastSocketError here still holds the value from earlier socket I/O, because connect
            // failures do not set it.
            if (socket == null && Error != null) {
                Error(lastException, lastSocketError);
            }
            return socket;
        }
        private IPEndPoint PrepareEndPoint(System.Net.IPAddress ipAddress) {
            return new IPEndPoint(ipAddress, connectionInfo.Port);
        }
        private Socket PrepareConnection(IPEndPoint ipEndPoint) {
            var socket = new Socket(ipEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            socket.NoDelay = true;
            // Linger with a timeout of 0 makes Close send a reset and discard pending data instead
            // of lingering.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, new LingerOption(true, 0));
            socket.ReceiveTimeout = SendReceiveTimeout;
            socket.SendTimeout = SendReceiveTimeout;

            return socket;
        }
    }
}
