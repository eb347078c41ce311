/*
 * Replays a recorded socket dump on its own thread. Each record is a marker byte, an 8-byte
 * little-endian timestamp, a 4-byte big-endian length and that many payload bytes. The payload
 * goes into the send buffer for marker 0 and the receive buffer otherwise, and is then
 * deserialized there. Unless told not to wait, the thread sleeps between records for the recorded
 * gap times Scale, carrying timing error forward. Break stops the loop early, and End is raised
 * once after the loop stops, whether at end of file, on a short record, after Break or after an
 * exception.
 */
namespace PrideRen.NetModule.StreamSocket
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;

	public sealed class DumpReader
	{
		/// <summary>
		/// Holds the file being read and the header fields of the current record; ReadHeader fills
		/// them and Wait and Process use them.
		/// </summary>
		private class StreamInfo
		{
			public string fileName;

			public StreamSocketBuffer receiveBuffer;

			public StreamSocketBuffer sendBuffer;

			/// <summary>
			/// Byte count of the last Read call, compared with what was asked to detect the end of
			/// the file.
			/// </summary>
			public int size;

			public byte marker;

			/// <summary>
			/// Timestamp of the current record, -1 until the first header is read.
			/// </summary>
			public long time;

			public FileStream file;
		}

		/// <summary>
		/// Handlers are combined and removed without a lock by retrying CompareExchange until no
		/// other thread changed endHandler in between.
		/// </summary>
		public event Action End
		{
			add
			{
				Action expected;
				Action current = this.endHandler;
				do
				{
					// The reading thread starts in the constructor and may be done before the
					// caller subscribes: a handler added after the end runs at once.
					if ((object)current == Ended)
					{
						value();
						return;
					}
					expected = current;
					current = Interlocked.CompareExchange<Action>(ref this.endHandler, (Action)Delegate.Combine(expected, value), current);
				}
				while ((object)current != expected);
			}
			remove
			{
				Action expected;
				Action current = this.endHandler;
				do
				{
					expected = current;
					current = Interlocked.CompareExchange<Action>(ref this.endHandler, (Action)Delegate.Remove(expected, value), current);
				}
				while ((object)current != expected);
			}
		}

        /// <summary>
        /// Multiplies the recorded gaps and is read on every Wait, so a change takes effect at the
        /// next record: 2 doubles the pauses and 0.5 halves them.
        /// </summary>
        public float Scale
        {
            get { return this.scale; }
            set { this.scale = value; }
        }

		/// <summary>
		/// Starts the reading thread at once, and notWait replays records back to back. bufferSize
		/// caps each payload chunk read. With a missing file name or buffer nothing starts, so End
		/// is never raised.
		/// </summary>
		public DumpReader(string fileName, StreamSocketBuffer sendBuffer, StreamSocketBuffer receiveBuffer, bool notWait, float scale = 1f, int bufferSize=1024*32)
		{
			if (string.IsNullOrEmpty(fileName) || receiveBuffer == null || sendBuffer == null)
				return;

            this.scale = scale;
			this.notWait = notWait;
			this.oldTime = -1L;
			this.info = new StreamInfo();
			this.info.fileName = fileName;
			this.info.receiveBuffer = receiveBuffer;
			this.info.sendBuffer = sendBuffer;
            this.info.time = -1L;
            this.buffer = new byte[bufferSize];
			this.waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
			this.isProcessed = true;
			this.readingThread = new Thread(this.DoingReads);
			this.readingThread.Name = "LoggerReader";
			this.readingThread.Start();
		}

        public void Break()
        {
            // Setting the handle wakes a pending Wait so the loop sees the flag without sleeping
            // out the full delay; there is none once the reading has ended or never started.
            this.isProcessed = false;
            if (this.waitHandle != null)
                this.waitHandle.Set();
        }

		private void DoingReads()
		{
			if (this.info == null || this.info.fileName == null || this.info.sendBuffer == null || this.info.receiveBuffer == null)
			{
				return;
			}
			this.timeStopwatch = new Stopwatch();
			// A file that cannot be opened is logged and nothing is replayed; End still fires.
			FileStream file = null;
			try
			{
				file = File.Open(this.info.fileName, FileMode.Open, FileAccess.Read);
			}
			catch (Exception exception)
			{
				Logs.Add(exception);
				this.isProcessed = false;
			}
			using (FileStream stream = this.info.file = file)
			{
				this.timeStopwatch.Start();
				// Marks the start of the span between Wait calls, so the next delay subtracts the
				// time spent reading and deserializing the records in between.
				long elapsedMilliseconds = this.timeStopwatch.ElapsedMilliseconds;
				while (this.isProcessed)
				{
					try
					{
						if (this.ReadHeader(this.info))
						{
							break;
						}
						this.Wait(this.info, this.timeStopwatch.ElapsedMilliseconds - elapsedMilliseconds);
						elapsedMilliseconds = this.timeStopwatch.ElapsedMilliseconds;
						if (this.Process(this.info))
						{
							break;
						}
					}
					catch (Exception exception)
					{
						Logs.Add(exception);
						this.isProcessed = false;
					}
				}
				this.timeStopwatch.Stop();
			}
			this.info.fileName = null;
			this.info.receiveBuffer = null;
			this.info.sendBuffer = null;
			this.waitHandle.Close();
			this.waitHandle = null;
			this.readingThread = null;
			// Swapping in Ended takes the current handlers and makes later subscribers run at
			// once, so each handler runs a single time.
			Action action = Interlocked.Exchange<Action>(ref this.endHandler, Ended);
			if (action != null)
			{
				action();
			}
		}

		private bool ReadHeader(StreamInfo streamInfo)
		{
			streamInfo.size = streamInfo.file.Read(this.buffer, 0, 9);
			if (streamInfo.size < 9)
			{
				this.isProcessed = false;
				return true;
			}
			streamInfo.marker = this.buffer[0];
			// Bytes 1 to 8 form a little-endian 64-bit time: E8 03 00 00 00 00 00 00 gives 1000.
			uint low = (uint)(((this.buffer[1] | this.buffer[2] << 8) | (this.buffer[3] << 16)) | (this.buffer[4] << 24));
			uint high = (uint)(((this.buffer[5] | this.buffer[6] << 8) | (this.buffer[7] << 16)) | (this.buffer[8] << 24));
			streamInfo.time = ((long)high << 32) | low;
			return false;
		}

		private void Wait(StreamInfo streamInfo, long updateTime)
		{
			if (this.notWait)
			{
				return;
			}
			// A gap of 100 at Scale 1, minus 10 ms already spent, gives 90. A smaller carried
			// errorTime, say 5, is taken off, giving 85 and leaving errorTime at 0. A negative
			// delay, when behind, adds to errorTime instead.
			long delay = (long)((streamInfo.time - this.oldTime) * this.scale) - updateTime;
			if (this.errorTime < delay)
			{
				delay -= this.errorTime;
			}
			this.errorTime += -delay;
			if (this.errorTime < 0L)
			{
				this.errorTime = 0L;
			}



            // The first record is not delayed because oldTime is still -1. WaitOne returns early
            // when Break sets the handle, and the time slept beyond delay is added to errorTime.
            if (this.oldTime > 0 && delay > 0L)
            {
                long elapsedMilliseconds = this.timeStopwatch.ElapsedMilliseconds;
                this.waitHandle.WaitOne((int)delay);
                this.errorTime += this.timeStopwatch.ElapsedMilliseconds - elapsedMilliseconds - delay;
            }
			this.oldTime = streamInfo.time;
		}

		private bool Process(StreamInfo streamInfo)
		{
			StreamSocketBuffer streamSocketBuffer = streamInfo.marker == 0 ? streamInfo.sendBuffer : streamInfo.receiveBuffer;
			streamInfo.size = streamInfo.file.Read(this.buffer, 0, StreamSocketBuffer.PACKET_START_OFFSET);
			if (streamInfo.size < StreamSocketBuffer.PACKET_START_OFFSET)
			{
				this.isProcessed = false;
				return true;
			}
			streamSocketBuffer.Clear();
			streamSocketBuffer.AddToBuffer(this.buffer, 0, streamInfo.size);
			int packetSize = streamSocketBuffer.GetPacketSize();
			// A negative length or one longer than the rest of the file marks a cut or damaged
			// record and ends the replay.
			if (packetSize < 0 || packetSize > streamInfo.file.Length - streamInfo.file.Position)
			{
				this.isProcessed = false;
				return true;
			}
			// The payload is read in chunks no larger than buffer: 70000 bytes with the default
			// 32768 arrive as 32768, 32768 and 4464.
			int read = 0;
			while (read < packetSize)
			{
				int chunkSize = packetSize - read;
				chunkSize = ((chunkSize > this.buffer.Length) ? this.buffer.Length : chunkSize);
				streamInfo.size = streamInfo.file.Read(this.buffer, 0, chunkSize);
				if (streamInfo.size <= 0)
				{
					this.isProcessed = false;
					return true;
				}
				streamSocketBuffer.AddToBuffer(this.buffer, 0, streamInfo.size);
				read += streamInfo.size;
			}
			// The buffer now holds the length header and the full payload, in the form Deserialize
			// reads.
			streamSocketBuffer.Deserialize();
			return false;
		}

		private Action endHandler;

		/// <summary>
		/// Takes the place of the handlers once the reading has ended.
		/// </summary>
		private static readonly Action Ended = () => { };

		/// <summary>
		/// Auto-reset handle that Wait sleeps on so that Break can cut a pause short; it is null
		/// after the reading ends.
		/// </summary>
		private volatile EventWaitHandle waitHandle;

		private Thread readingThread;

		/// <summary>
		/// Loop flag, cleared by Break, on errors and at the end of the file; it is volatile
		/// because Break runs on another thread.
		/// </summary>
		private volatile bool isProcessed;

		private byte[] buffer;

		private bool notWait;

		/// <summary>
		/// Timestamp of the previous record, -1 before the first.
		/// </summary>
		private long oldTime;

		/// <summary>
		/// Carried timing error in milliseconds, from oversleeping or running late; it shortens
		/// later delays.
		/// </summary>
		private long errorTime;

		private StreamInfo info;

		private Stopwatch timeStopwatch;

		private volatile float scale;
	}
}
