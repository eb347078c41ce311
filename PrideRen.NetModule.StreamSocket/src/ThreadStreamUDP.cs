/*
 * Runs a UDP session on a dedicated background thread that callers steer through shared volatile
 * flags. The thread idles until Connect supplies a target. It then resolves the host, sends a BIND
 * probe to learn the session port, queues the enter command and runs a fixed-period frame loop.
 * Each frame may queue a ping, reads one datagram into receiveBuffer, sends queued commands from
 * sendTasks, and can append both directions to a dump file. Enter and silence timeouts close the
 * socket and start a new session while isConnected stays true; Disconnect and Dispose clear their
 * flags and wake the thread through waitHandle.
 */
namespace PrideRen.NetModule.StreamSocket
{
	using System;
	using System.IO;
	using System.Diagnostics;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;

	using PrideRen.ElmenexTime;
	using PrideRen.Net;
	using PrideRen.Net.AddressDiscovery;


	public sealed class ThreadStreamUDP : IDisposable, IPingPerformer
	{
		/// <summary>
		/// These events are raised on the socket thread, not on the caller's thread.
		/// </summary>
		public event Action Connected;
		public event Action Reconnecting;
		public event Action Disconnected;
		public event Action<Exception> Error;
		public event Action<StreamCommand> Ping;

		/// <summary>
		/// Arguments over the last metrics interval: the longest per-frame receive-and-send time in
		/// ms, sent and received bytes per second, and the most commands sent in one frame.
		/// </summary>
		public event Action<long, double, double, int> Metrics;

		/// <summary>
		/// Used as the socket send and receive timeout, as the wait budget for a BIND reply, and as
		/// the longest silence allowed after entry.
		/// </summary>
		const int SendReceiveTimeout = 5 * 1000;
		/// <summary>
		/// Each enter attempt waits this long for a reply; EnterResendNumber silent attempts end
		/// the session, and the same count caps BIND tries per address.
		/// </summary>
		const int EnterReceiveTimeout = 1000;
		const int EnterResendNumber = 3;
		/// <summary>
		/// Auto-reset event used as an interruptible sleep: Disconnect and Dispose set it so the
		/// thread wakes before its wait times out.
		/// </summary>
		volatile EventWaitHandle waitHandle;
		readonly int sleepTime;
		Thread socketThread;
		volatile bool isRun;
		volatile bool isConnected;
		volatile int metricsUpdateInterval;

		SendTaskBuffer sendTasks;
		volatile ConnectionInfo connectionInfo;
		StreamCommand enterStreamCommand;
		StreamCommand pingCommand;
		volatile bool pingEnabled;
		readonly long pingInterval;
		/// <summary>
		/// Cleared only when SendPing queues a ping, so a request made while pinging is disabled
		/// stays pending.
		/// </summary>
		volatile bool pingForced;

		StreamSocketBuffer receiveBuffer;
		byte[] receiveData;

		long receivedBytes;
		long sentBytes;

		FileStream dumpFile;
		volatile string dumpFileName;
		byte[] dumpHeaderBuffer;
		/// <summary>
		/// Turns the monotonic stopwatch reading into milliseconds from ElmenexTime.UnixEpoch; set
		/// once when the thread starts.
		/// </summary>
		long timeOffset;
		volatile bool continueDump;


		/// <summary>
		/// Starts the socket thread at once; it idles until Connect. sleepTime is the frame period
		/// in ms, so the default 10 gives the logged 100 fps.
		/// </summary>
		public ThreadStreamUDP(
			StreamSocketBuffer sendBuffer,
			StreamSocketBuffer receiveBuffer,
			int receiveDataSize = 32 * 1024,
			int sleepTime = 10,
			int tasksBufferSize = 100,
			int pingInterval = 3 * 1000,
			int metricsUpdateInterval = 1 * 1000
		)
		{
			Logs.AddFormat(
				"ThreadStreamUDP(): Init with receiveDataSize={0}, sleepTime={1} (equal {5} fps), tasksBufferSize={2}, pingInterval={3}, metricsUpdateInterval={4}",
				LoggerLevel.INFO, receiveDataSize, sleepTime, tasksBufferSize, pingInterval, metricsUpdateInterval,
				1000.0 / sleepTime
			);

			pingEnabled = false;
			this.pingInterval = pingInterval;
			this.sleepTime = sleepTime;
			this.receiveBuffer = receiveBuffer;
			this.receiveData = new byte[receiveDataSize];

			this.sendTasks = new SendTaskBuffer(tasksBufferSize, sendBuffer);

			this.metricsUpdateInterval = metricsUpdateInterval;

			waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

			isRun = true;
			isConnected = false;
			socketThread = new Thread(DoingSocket);
			socketThread.Name = "StreamSocket";
			// The argument is null here and DoingSocket ignores it; each session reads the
			// connectionInfo field instead.
			socketThread.Start(this.connectionInfo);
		}

		/// <summary>
		/// Read only when a session starts, so a change made while connected takes effect at the
		/// next session.
		/// </summary>
		public string DumpFileName {
			get { return this.dumpFileName; }
			set {
				if (!string.IsNullOrEmpty(value))
					Logs.Add("ThreadStreamUDP: set dumpFileName = " + value, LoggerLevel.INFO);
				else
					Logs.Add("ThreadStreamUDP: reset dumpFileName", LoggerLevel.INFO);

				if (isConnected)
					Logs.Add("ThreadStreamUDP: updating dumpFileName whem socket is connected, changes may not apply", LoggerLevel.ERROR);

				this.dumpFileName = value;
			}
		}


		public long ReceivedBytes { get { return receivedBytes; } }
		public long SentBytes { get { return sentBytes; } }
		/// <summary>
		/// Connect resets this to false, so pinging must be enabled again after every Connect.
		/// </summary>
		public bool PingEnabled {
			get { return pingEnabled; }
			set { pingEnabled = value; }
		}
		public void ForcePing()
		{
			pingForced = true;
		}

		/// <summary>
		/// Only signals the thread; its finally block does the teardown. A second call returns at
		/// once because isRun is already false.
		/// </summary>
		public void Dispose()
		{
			if (!isRun)
				return;

			isRun = false;

			if (waitHandle != null)
				waitHandle.Set();
		}



		/// <summary>
		/// Stores the target and raises isConnected without waking the thread, which notices when
		/// its idle wait of sleepTime ends. Calls while connected are ignored, so Disconnect must
		/// come first to change target.
		/// </summary>
		public void Connect (ConnectionInfo connectionInfo, StreamCommand enterStreamCommand, StreamCommand pingCommand, bool continueDump = false)
		{
			if (!isRun) {
				Logs.Add("ThreadStreamUDP.Connect(): socket thread not runned!", LoggerLevel.ERROR);
				return;
			}

			if (isConnected) {
				Logs.Add("ThreadStreamUDP.Connect(): socket thread already connected!", LoggerLevel.WARNING);
				return;
			}

			this.connectionInfo = connectionInfo;
			this.enterStreamCommand = enterStreamCommand;
			this.pingCommand = pingCommand;
			pingEnabled = false;
			isConnected = true;
			this.continueDump = continueDump;
		}

		public void Disconnect ()
		{
			isConnected = false;

			if (waitHandle != null)
				waitHandle.Set();
		}

		public void Reset ()
		{
			sendTasks.Reset();
		}

		public void Clear ()
		{
			sendTasks.Clear();
		}

		/// <summary>
		/// Add command for send
		/// </summary>
		/// <param name="command">Command.</param>
		public int AddCommand (StreamCommand command)
		{
			// The sequence is cleared even when the command is then refused; the result is -1 when
			// the thread has stopped.
			command.seq = -1;

			if (!isRun) {
				Logs.Add("ThreadStreamUDP.AddSendTask(): socket thread not runned!", LoggerLevel.ERROR);
				return -1;
			}

			return sendTasks.Add(command);
		}

		/// <summary>
		/// Socket thread body, one session per outer pass. Leaving a session by timeout keeps
		/// isConnected true so the next pass reconnects at once; an exception or Disconnect clears
		/// it and the thread idles.
		/// </summary>
		void DoingSocket(object parameters)
		{
			try
			{
				var runPing = new Stopwatch();

				var metricsSw = new Stopwatch();
				var socketSw = new Stopwatch();
				var stopwatch = Stopwatch.StartNew();

				// init time Offset
				var time = DateTime.Now.Ticks;
				// This gives milliseconds from UnixEpoch by the local clock; subtracting the
				// stopwatch reading makes timeOffset plus ElapsedMilliseconds immune to clock
				// jumps. Example: time 1000 at a reading of 2 gives offset 998, and 500 ms later
				// the stamp is 1500.
				time = (time - ElmenexTime.UnixEpoch) / TimeSpan.TicksPerMillisecond; // may be negative value
				this.timeOffset = time - stopwatch.ElapsedMilliseconds;  // when stopwatch = 0, time =  timeOffset

				dumpHeaderBuffer = new byte[1 + 8 /* byte (0 - send, 1 - receive) + long (time in ms) */];

				int frameMaxSentCommands = 0;
				long frameTime_maxPing = 0;

				long metricsSw_frameTime = 0;
				long metricsSw_ping = 0;
				long metricsSw_sentBytes = 0;
				long metricsSw_receiveBytes = 0;

				while (isRun)
				{
					if (!isConnected)
					{
						// Idle poll: wakes every sleepTime ms, or earlier when the handle is set,
						// to check for Connect.
						waitHandle.WaitOne(sleepTime);
						continue;
					}

					if (connectionInfo == null)
					{
						Logs.Add("ThreadStreamUDP: connection not inited!", LoggerLevel.ERROR);
						isConnected = false;
						continue;
					}

					// Connect
					IPEndPoint ipEndPoint;
					EndPoint receiveEndPoint;
					Socket socket = Connect(out ipEndPoint, out receiveEndPoint);
					if (socket == null)
					{
						Logs.Add("ThreadStreamUDP: can't create socket!", LoggerLevel.ERROR);
						isConnected = false;
						// Tells the owner that the bind failed and the stream is idle again.
						Error?.Invoke(null);
						continue;
					}



					// Loop-in connection
					bool isEntered = false;
					bool isFirstReceived = false;
					bool isConnectEvent = false;
					long receiveTime = 0;
					int enterResendCount = 0;


					// Queued before any receive so the first frame sends the enter request;
					// resends queue the same object again.
					AddCommand(enterStreamCommand);

					receiveBuffer.Clear();

					if (!string.IsNullOrEmpty(dumpFileName))
					{
						// A file that cannot be opened is logged and the session runs undumped.
						try
						{
							dumpFile = File.Open(dumpFileName, continueDump ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read); // setting FileShare.Read for read from other program (without exclusive access to file)
							// Sessions after a reconnect then append rather than truncate what
							// this one wrote.
							continueDump = true;
						}
						catch (Exception e)
						{
							Logs.Add(e);
						}
					}

					while (isRun && isConnected)
					{
						socketSw.Start();


						try
						{
							SendPing(runPing);

							if (this.Metrics!=null)
								metricsSw.Start();

							var offsetTime = timeOffset + stopwatch.ElapsedMilliseconds;

							// Receive runs first so the entry and silence tracking below sees this
							// frame's data; Send is skipped when Receive reports failure.
							if (!Receive(socket, offsetTime, ref receiveEndPoint, ref isFirstReceived, ref isEntered)
								||
								!Send(socket, offsetTime, ipEndPoint, out var frameSentCommands))
							{
								Error?.Invoke(null);
								break;
							}

							if (this.Metrics != null)
							{
								if (frameMaxSentCommands < frameSentCommands)
									frameMaxSentCommands = frameSentCommands;

								if (frameTime_maxPing < metricsSw.ElapsedMilliseconds)
									frameTime_maxPing = metricsSw.ElapsedMilliseconds;

								metricsSw.Reset();
							}
						}
						catch (Exception e)
						{
							Logs.Add("ThreadStreamUDP.DoingSocket(): disconnected!", LoggerLevel.FATAL);
							Logs.Add(e);
							if (Error != null)
								Error(e);
							isConnected = false;
							break;
						}


						// Sleeps only the rest of the frame period, clamped to at least 1 ms:
						// sleepTime 10 with 7 ms of work waits 3 ms, with 15 ms it waits 1 ms.
						var waitTime = sleepTime - (int)socketSw.ElapsedMilliseconds;

						if (waitTime < 1)
							waitTime = 1;
						waitHandle.WaitOne(waitTime);

						if (Metrics != null)
						{
							// Frame time includes the wait, so the interval follows wall time.
							// Example: frames totalling 1000 ms with 50000 more bytes sent give
							// 50000 / 1.0 = 50000 bytes per second.
							metricsSw_frameTime += socketSw.ElapsedMilliseconds;
							if (metricsSw_frameTime >= metricsUpdateInterval)
							{
								var elapsedSeconds = metricsSw_frameTime * 0.001;
								double sentBytesPerSec = (sentBytes - metricsSw_sentBytes) / elapsedSeconds;
								double receiveBytesPerSec = (receivedBytes - metricsSw_receiveBytes) / elapsedSeconds;

								Metrics(frameTime_maxPing, sentBytesPerSec, receiveBytesPerSec, frameMaxSentCommands);

								frameTime_maxPing = 0;
								metricsSw_frameTime = 0;

								metricsSw_sentBytes = sentBytes;
								metricsSw_receiveBytes = receivedBytes;

								frameMaxSentCommands = 0;
							}
						}


						// Enter logic
						receiveTime += socketSw.ElapsedMilliseconds;
						// receiveTime is ms since the last complete frame arrived, or since the
						// last enter attempt while not yet entered.
						if (isEntered)
						{
							if (!isConnectEvent)
							{
								if (Connected != null)
									Connected();
								isConnectEvent = true;
								Logs.Add("ThreadStreamUDP: Enter succefull. Wait time: " + receiveTime, LoggerLevel.INFO);
							}

							if (isFirstReceived)
							{
								receiveTime = 0;
								isFirstReceived = false;
							}

							// No complete frame for SendReceiveTimeout ends the session;
							// isConnected stays true so the outer loop reconnects.
							if (receiveTime > SendReceiveTimeout)
							{
								Logs.Add("ThreadStreamUDP: Receive timeout. Reconnecting", LoggerLevel.WARNING);
								break;
							}
						}
						else
						{
							// Trace: enter is sent at start; each 1000 ms without reply raises the
							// count, which resends at 1 and 2 and ends the session at 3, about 3 s
							// and three sends.
							if (receiveTime > EnterReceiveTimeout)
							{
								enterResendCount++;
								if (enterResendCount >= EnterResendNumber)
								{
									Logs.Add("ThreadStreamUDP: Enter fail. Reconnecting", LoggerLevel.WARNING);
									break;
								}
								AddCommand(enterStreamCommand);
								Logs.Add("ThreadStreamUDP: Enter resend. Wait time: " + receiveTime, LoggerLevel.INFO);
								receiveTime = 0;
							}
						}

						socketSw.Reset();
					}


					//close dump file
					try
					{
						if (dumpFile != null)
						{
							dumpFile.Close();
							dumpFile = null;
						}
					}
					catch (Exception e)
					{
						Logs.Add("ThreadStreamUDP.DoingSocket(): Exception at close a dump file!", LoggerLevel.FATAL);
						Logs.Add(e);
					}


					socket.Close();
					socket = null;
					if (Disconnected != null)
						Disconnected();

					// Raised whenever the thread keeps running, also after Disconnect or an
					// exception, when the outer loop will idle instead of reconnecting.
					if (isRun && Reconnecting != null)
						Reconnecting();

					// Stops without resetting, so with pinging still enabled the next session
					// resumes the interval count.
					runPing.Stop();
				}


			}
			catch (Exception e)
			{
				Logs.Add("ThreadStreamUDP.DoingSocket(): Exception!", LoggerLevel.FATAL);
				Logs.Add(e);
			}
			finally
			{
				DisposeThread();
			}
		}

		/// <summary>
		/// Called once per frame. The first enabled frame only starts the timer; later a ping is
		/// queued and Ping raised once pingInterval ms pass or ForcePing was called. Disabling
		/// resets the timer, so re-enabling waits a full interval.
		/// </summary>
		void SendPing(Stopwatch runPing)
		{
			if (pingCommand == null)
				return;

			if (runPing.IsRunning)
			{
				if (!pingEnabled)
				{
					runPing.Reset();
					return;
				}

				var elapsedTime = runPing.ElapsedMilliseconds;

				if (elapsedTime < pingInterval && !pingForced)
					return;

				runPing.Reset();
				pingForced = false;

				AddCommand(pingCommand);
				Ping?.Invoke(pingCommand);

				runPing.Start();
			}
			else
			{
				if (pingEnabled)
					runPing.Start();
			}
		}


		/// <summary>
		/// Sends at most sendTasks.capacity non-empty tasks per frame; the rest wait for later
		/// frames. Returns true on every path, so socket errors reach DoingSocket only as
		/// exceptions.
		/// </summary>
		bool Send(Socket socket, long time, IPEndPoint ipEndPoint, out int count)
		{
			count = 0;
			var frameSentBytes = 0;

			var sendBuffer = sendTasks.sendBuffer;

			while (count < sendTasks.capacity)
			{
				var task = sendTasks.RunNext();

				if (task == null)
					break;

				// A task leaving sendBuffer empty is skipped and not counted, so the loop can go
				// on until RunNext returns null.
				if (sendBuffer.Size < 1)
				{
					continue;
				}

				byte[] data = sendBuffer.GetBuffer;
				int size = sendBuffer.Size;

				// The first PACKET_START_OFFSET bytes are not sent, while the dump below records
				// the whole buffer including them.
				frameSentBytes += socket.SendTo(data, StreamSocketBuffer.PACKET_START_OFFSET, size - StreamSocketBuffer.PACKET_START_OFFSET, SocketFlags.None, ipEndPoint);

				if (dumpFile != null)
				{
					try
					{
						// Record: direction byte 0, then time little-endian, so 0x0102 is stored
						// as 02 01 and six zero bytes.
						dumpHeaderBuffer[0] = 0;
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
					}
					catch (Exception e)
					{
						Logs.Add(e);
						CloseDumpAfterFailedWrite();
					}
				}

				count++;
			}

			if (frameSentBytes > 0)
				Interlocked.Add(ref sentBytes, frameSentBytes);

			return true;
		}



		/// <summary>
		/// The datagram is parsed as a sequence of frames, each a 4-byte header whose size
		/// GetPacketSize reads, followed by the body. Both flags are set on every complete frame;
		/// the caller treats the first as first-received and the second as entered. A zero-size
		/// frame marks entry without deserializing.
		/// </summary>
		bool Receive(
			Socket socket,
			long time,
			ref EndPoint ipEndPoint,
			ref bool isReceived,
			ref bool isEntered
		)
		{
			if (socket.Available < 1)
				return true;

			int count = socket.ReceiveFrom(receiveData, 0, receiveData.Length, SocketFlags.None, ref ipEndPoint);
			if (count < 1)
				return true;

			// Each datagram is parsed from an empty buffer, so a frame cut off at a datagram's end
			// is not continued in the next.
			receiveBuffer.Clear();


			Interlocked.Add(ref receivedBytes, count);
			
			int offset = 0;

			int expectedPacketSize = receiveBuffer.GetPacketSize();
			var offsetDataSize = 0;

			while (offset < count)
			{
				int realCount = count - offset;

				if (receiveBuffer.Size < StreamSocketBuffer.PACKET_START_OFFSET)
				{
					offset += receiveBuffer.AddToBuffer(receiveData, offset, Math.Min(StreamSocketBuffer.PACKET_START_OFFSET - receiveBuffer.Size, realCount)); // add 4 byte to buffer

					if (receiveBuffer.Size < StreamSocketBuffer.PACKET_START_OFFSET)
						continue; // wait next packet with last 4 header bytes

					expectedPacketSize = receiveBuffer.GetPacketSize();

					// A header announcing zero bytes acknowledges entry: nothing is deserialized
					// and parsing moves to the next header.
					if (expectedPacketSize == 0)
					{
						receiveBuffer.Clear();
						isReceived = true;
						isEntered = true;
					}

					offsetDataSize = offset;
				}
				else
				{
					var size = receiveBuffer.Size - StreamSocketBuffer.PACKET_START_OFFSET;
					// Body bytes still missing for this frame, capped by what is left in the
					// datagram.
					var needsize = expectedPacketSize - size;

					if (needsize > realCount)
						needsize = realCount;

					var addSize = receiveBuffer.AddToBuffer(receiveData, offset, needsize);

					offset += addSize;
					size += addSize;

					if (size >= expectedPacketSize)
					{
						if (size > expectedPacketSize)
							Logs.Add("ThreadStreamSocket.Receive(): Epic fail! Is receiveBuffer.Size > packetSize", LoggerLevel.FATAL);

						receiveBuffer.Deserialize();

						if (dumpFile != null)
						{
							try
							{
								dumpHeaderBuffer[0] = 1;
								dumpHeaderBuffer[1] = (byte)time;
								dumpHeaderBuffer[2] = (byte)(time >> 8);
								dumpHeaderBuffer[3] = (byte)(time >> 16);
								dumpHeaderBuffer[4] = (byte)(time >> 24);
								dumpHeaderBuffer[5] = (byte)(time >> 32);
								dumpHeaderBuffer[6] = (byte)(time >> 40);
								dumpHeaderBuffer[7] = (byte)(time >> 48);
								dumpHeaderBuffer[8] = (byte)(time >> 56);

								dumpFile.Write(dumpHeaderBuffer, 0, 9);
								dumpFile.Write(receiveBuffer.GetBuffer, 0, receiveBuffer.Size);
							}
							catch (Exception e)
							{
								Logs.Add(e);
								CloseDumpAfterFailedWrite();
							}
						}

						receiveBuffer.Clear();

						isEntered = true;
						isReceived = true;

						offsetDataSize = offset;
					}
				}
			}

			// offsetDataSize is the offset after the last whole header or frame. Example: a
			// 10-byte datagram whose header announces 8 bytes ends with offset 10 and
			// offsetDataSize 4, so it is logged and hex-dumped.
			if (offsetDataSize != offset)
			{
				Logs.Add("Can't parse datagram packet!", LoggerLevel.ERROR);
				Logs.HexDump("Dump packet:", LoggerLevel.ERROR, receiveData, 0, count);
			}

			return true;
		}


		/// <summary>
		/// After a write failure, dumping stops for the rest of this session and the file is
		/// closed; Close releases the file even when its flush fails again.
		/// </summary>
		void CloseDumpAfterFailedWrite()
		{
			try
			{
				dumpFile.Close();
			}
			catch (Exception)
			{
			}
			dumpFile = null;
		}

		/// <summary>
		/// Runs on the socket thread after the loop ends; after this Connect and AddCommand refuse,
		/// nothing sets the handle, and Reset would hit a null task buffer.
		/// </summary>
		void DisposeThread()
		{
			isRun = false;
			waitHandle.Close();
			waitHandle = null;
			sendTasks = null;
			socketThread = null;
			isConnected = false;
		}

		/// <summary>
		/// Tries each discovered address in order and returns the first socket whose BIND handshake
		/// succeeds, or null when none does or discovery finds none.
		/// </summary>
		Socket Connect(out IPEndPoint ipEndPoint, out EndPoint receiveEndPoint)
		{
			ipEndPoint = null;
			receiveEndPoint = null;
			Socket socket = null;

			var addresses = AddressDiscoveryService.Discover(connectionInfo.Host);
			var addressesCount = addresses.Count;
			for (int i = 0; i < addressesCount; i++)
			{
				var address = addresses[i];
				try
				{
					// A failed Bind has already closed its socket and nulled it before the next
					// try.
					for (int j = 0; j < EnterResendNumber; j++)
					{
						ipEndPoint = Bind(address, connectionInfo.Port, out receiveEndPoint, out socket);
						if (ipEndPoint != null)
							break;
					}
				}
				catch (Exception e)
				{
					Logs.AddFormat(
						"ThreadStreamUDP.Connect(): Failed to Connect by socket; explicitly Closing connection; Address = {0}, {1} of {2}", LoggerLevel.ERROR, address, i + 1, addressesCount
					);
					Logs.Add(e);
					try
					{
						// An exception mid-handshake can leave the socket open, so it is closed at
						// once before the next address.
						socket?.Close(0);
					}
					catch (Exception e2)
					{
						Logs.Add("ThreadStreamUDP.Connect(): Exception in Close", LoggerLevel.FATAL);
						Logs.Add(e2);
					}
					socket = null;
				}

				if (socket != null)
					break;
			}

			if (socket == null)
				Logs.Add("ThreadStreamUDP.Connect(): socket is null", LoggerLevel.ERROR);

			return socket;
		}

		Socket PrepareConnection(IPEndPoint ipEndPoint)
		{
			var socket = new Socket(ipEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);  // UDP/IP socket

			socket.ReceiveTimeout = SendReceiveTimeout;
			socket.SendTimeout = SendReceiveTimeout;
			return socket;
		}

		/// <summary>
		/// Sends BIND to the discovery port and waits for a 2-byte reply naming the session port;
		/// returns the endpoint with that port, or null with the socket closed on timeout or a
		/// reply of another length.
		/// </summary>
		IPEndPoint Bind(IPAddress address, int port, out EndPoint receiveEndPoint, out Socket socket)
		{
			var ipEndPoint = new IPEndPoint(address, port);
			socket = PrepareConnection(ipEndPoint);

			receiveEndPoint = ipEndPoint;

			socket.SendTo(new byte[] { (byte)'B', (byte)'I', (byte)'N', (byte)'D' }, ipEndPoint);

			// Poll budget in sleepTime steps: 5000 / 10 = 500 with defaults, and the check
			// iterator < 0 allows 501 waits, about 5 s.
			int iterator = SendReceiveTimeout / sleepTime;

			while (socket.Available < 2)
			{
				waitHandle.WaitOne(sleepTime);

				iterator--;
				if (iterator < 0)
				{
					Logs.Add("ThreadStreamUDP.Bind(): Socket not available!", LoggerLevel.FATAL);
					socket.Close();
					socket = null;
					receiveEndPoint = null;
					return null;
				}
			}

			var count = socket.ReceiveFrom(receiveData, 0, receiveData.Length, SocketFlags.None, ref receiveEndPoint);
			if (count != 2)
			{
				Logs.Add("ThreadStreamUDP.Bind(): Can't receive udp port!", LoggerLevel.FATAL);
				socket.Close();
				socket = null;
				receiveEndPoint = null;
				return null;
			}

			// The reply holds the port big-endian; bytes 0x1F 0x90 give 8080.
			ipEndPoint.Port = (receiveData[0] << 8) | (receiveData[1] & 0xFF);
			Logs.Add("ThreadStreamUDP.Bind(): Bind to " + ipEndPoint.Address + ":" + ipEndPoint.Port, LoggerLevel.INFO);
			return ipEndPoint;
		}


	}
}
