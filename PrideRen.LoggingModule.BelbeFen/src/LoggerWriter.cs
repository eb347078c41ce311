/*
 * Runs one background thread that collects records from registered InternalLogger buffers, orders
 * them by time and appends them as text to a log file, with a binary index file beside it.
 * Producer threads register their logger through Add, which claims a slot in the states array
 * under a lock. On each pass the writer thread polls those slots, copies pending records into a
 * fixed pool of entries, then sorts, writes and flushes them. Only one writer exists at a time
 * through the static instance, and a new constructor waits for the previous thread to clear
 * isStarted. Dispose only signals the stop; the thread keeps draining until every slot is
 * released, then writes a final system line and releases its state.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.IO;
using System;
using Ionic.Zip;
using Unity.IL2CPP.CompilerServices;
using PrideRen.FileSystem;

namespace PrideRen.LoggingModule.BelbeFen
{
	public sealed class LoggerWriter : IDisposable
	{
		/// <summary>
		/// Time format used only by Formating for the writer's own lines; record lines take their
		/// time text from IOHelper.WriteDate.
		/// </summary>
		public static readonly string TimeFomat = "dd.MM.yyyy HH:mm:ss.ffffff";
		/// <summary>
		/// Size in bytes of one index record as WriteEntries builds it: 8 time + 4 thread id + 4
		/// number + 4 level + 8 record offset + 1 title offset + 4 title length + 4 tail length =
		/// 37.
		/// </summary>
		public static readonly int IndexEntrySize = 37;
		public static readonly long UnixEpoch;
		public static readonly long TicksPerMicrosecond = 10L;
		/// <summary>
		/// Header pieces written around the record fields, so a record starts as [time] [thread :
		/// number] ["level"]: followed by the title.
		/// </summary>
		private static byte openBlock = (byte)'[';
		private static byte[] reopenBlock1 = new byte[]
		{
			(byte)']',
			(byte)' ',
			(byte)'['
		};
		private static byte[] seaparatorInBlock = new byte[]
		{
			(byte)' ',
			(byte)':',
			(byte)' '
		};
		private static byte[] reopenBlock2 = new byte[]
		{
			(byte)']',
			(byte)' ',
			(byte)'[',
			(byte)'"'
		};
		private static byte[] closeBlock = new byte[]
		{
			(byte)'"',
			(byte)']',
			(byte)':',
			(byte)' ',
		};
		private static readonly byte[] openStackTrace = new byte[]
		{
			45,
			45,
			45,
			45,
			45,
			45,
			45,
			45,
			45,
			45
		};
		private static readonly byte[] openStackTraceBlock = new byte[]
		{
			32,
			40
		};
		private static readonly byte[] seaparatorNextParameter = new byte[]
		{
			44,
			32
		};
		private static readonly byte closeStackTraceBlock = 41;
		/// <summary>
		/// Auto-reset, so each Set releases one wait of the writer loop early; every constructor
		/// builds a new one and DisposeThread closes it.
		/// </summary>
		private static volatile EventWaitHandle waitHandle;
		private static volatile bool isSleep;
		private static LoggerWriter instance;
		/// <summary>
		/// True from the moment both files are open until DisposeThread ends.
		/// </summary>
		private static volatile bool isStarted;
		private Thread writingThread;
		/// <summary>
		/// One slot per registered logger. countStates counts the slots ever used, and Add reuses a
		/// slot below it once that slot is disabled.
		/// </summary>
		private LoggerWriter.LoggerState[] states;
		/// <summary>
		/// Pooled entries that AddEntries refills each pass; countEntry counts the filled ones from
		/// index 0.
		/// </summary>
		private LoggerWriter.Entry[] entries;
		private int countEntry;
		/// <summary>
		/// Sequence number for the writer's own lines: the stop line and the crash file.
		/// </summary>
		private int countMyEntry;
		private volatile int countStates;
		private volatile bool isRun;
		private readonly object lockForAdd = new object();
		private readonly int entriesBufferSize;
		private readonly int threadsBufferSize;
		private readonly int sleepTime;
		/// <summary>
		/// Swap slot for SortEntries.
		/// </summary>
		private LoggerWriter.Entry tmpEntry;
		private volatile int bytesPerSecond;
		private volatile int bpsUpdateInterval;
		private volatile bool enabledBPS;
		/// <summary>
		/// Scratch buffer passed to IOHelper; indexWriteBuffer holds the little-endian bytes of one
		/// index field at a time.
		/// </summary>
		private byte[] writeBuffer;
		private byte[] indexWriteBuffer;
		public static LoggerWriter GetInstance
		{
			get
			{
				return LoggerWriter.instance;
			}
		}
		public static bool IsStarted
		{
			get
			{
				return LoggerWriter.isStarted;
			}
		}
		public int Bps
		{
			get
			{
				return this.bytesPerSecond;
			}
		}
		/// <summary>
		/// Claims the single instance, waits for any previous writer thread to finish, builds the
		/// pooled entries and slots, then starts the writing thread with fileName. sleepTime is the
		/// longest wait in milliseconds between passes.
		/// </summary>
		public LoggerWriter(string fileName, int entriesBufferSize, int threadsBufferSize, long idleTimeBeforeSleep = 500L, int sleepTime = 5)
		{
			// While a writer exists, a second one returns here without buffers or a thread.
			if (LoggerWriter.instance != null)
			{
				return;
			}
			// Throws before anything is set if the log directory cannot be written to, so the next
			// writer can still start.
			this.CheckAccess(Path.GetDirectoryName(fileName));
			// Claimed before the wait below, so a constructor called after this point sees it at
			// once.
			LoggerWriter.instance = this;
			// Dispose on the previous writer clears instance at once, but its thread may still be
			// draining. Spinning on isStarted keeps this writer from replacing the static wake
			// handle before the old thread has closed it.
			while (LoggerWriter.isStarted)
			{
				Thread.Sleep(0);
			}
			this.states = new LoggerWriter.LoggerState[threadsBufferSize];
			this.entries = new LoggerWriter.Entry[entriesBufferSize];
			this.countEntry = 0;
			this.countStates = 0;
			this.countMyEntry = 0;
			this.bytesPerSecond = 0;
			this.bpsUpdateInterval = 0;
			this.enabledBPS = false;
			this.writeBuffer = new byte[4096];
			this.indexWriteBuffer = new byte[8];
			// Entries and slots are all created up front, so writing passes reuse objects instead
			// of allocating.
			for (int i = 0; i < entriesBufferSize; i++)
			{
				this.entries[i] = new LoggerWriter.Entry();
			}
			for (int i = 0; i < threadsBufferSize; i++)
			{
				this.states[i] = new LoggerWriter.LoggerState();
			}
			this.entriesBufferSize = entriesBufferSize;
			this.threadsBufferSize = threadsBufferSize;
			this.sleepTime = sleepTime;
			LoggerWriter.waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
			LoggerWriter.isSleep = false;
			this.isRun = true;
			this.writingThread = new Thread(new ParameterizedThreadStart(this.DoingWrites));
			this.writingThread.Name = "LoggerWriter";
			this.writingThread.Priority = ThreadPriority.Lowest;
			this.writingThread.Start(fileName);
		}
		/// <summary>
		/// Proves the directory is writable by creating and deleting a probe file, and turns any
		/// failure into one exception carrying the path and the original message.
		/// </summary>
		private void CheckAccess(string path)
		{
			try
			{
				string testFileName = Path.Combine(path, "write.test.log");
				using (File.Create(testFileName, 1, FileOptions.None))
				{
				}
				File.Delete(testFileName);
			}
			catch (Exception ex)
			{
				throw new Exception("Directory access write deny! Path: " + path + "\n" + ex.Message);
			}
		}
		/// <summary>
		/// Wakes the writer loop early by signalling the handle; it does nothing unless isSleep is
		/// set, and then the loop wakes after sleepTime instead.
		/// </summary>
		public static void Resume()
		{
			if (!LoggerWriter.isSleep)
			{
				return;
			}
			if (LoggerWriter.waitHandle != null)
			{
				LoggerWriter.waitHandle.Set();
			}
		}
		/// <summary>
		/// Only flags the stop: the files stay open on the writer thread until it has drained every
		/// slot. Clearing instance lets a new writer be constructed at once. Repeat calls return
		/// early.
		/// </summary>
		public void Dispose()
		{
			if (!this.isRun)
			{
				return;
			}
			this.isRun = false;
			LoggerWriter.instance = null;
			LoggerWriter.Resume();
		}
		/// <summary>
		/// Registers a producer's logger so the writer thread will drain it. The first disabled
		/// slot below countStates is reused; otherwise a new slot is appended while fewer than
		/// threadsBufferSize are in use. When every slot is taken, the logger is not registered and
		/// nothing reports it. Calls after Dispose are ignored.
		/// </summary>
		public void Add(InternalLogger logger)
		{
			if (!this.isRun)
			{
				return;
			}
			try
			{
				Monitor.Enter(this.lockForAdd);
				for (int i = 0; i < this.countStates; i++)
				{
					LoggerWriter.LoggerState loggerState = this.states[i];
					if (!loggerState.isEnable)
					{
						this.states[i].Insert(logger);
						return;
					}
				}
				if (this.countStates < this.threadsBufferSize)
				{
					// Insert sets isEnable last, and countStates rises only after it, so a slot
					// becomes visible to the writer only after its logger is stored.
					this.states[this.countStates].Insert(logger);
					this.countStates++;
				}
			}
			finally
			{
				Monitor.Exit(this.lockForAdd);
			}
		}
		/// <summary>
		/// Takes effect only through CalculateBPS. After disabling, the current measurement
		/// finishes once and the stopwatch then stays stopped. updateInterval is in milliseconds.
		/// </summary>
		public void BpsSetting(bool enable, int updateInterval = 500)
		{
			this.bpsUpdateInterval = updateInterval;
			this.enabledBPS = enable;
		}
		/// <summary>
		/// Thread body. It opens the log and its ".index" file with FileMode.Create and read
		/// sharing, so readers can follow both as they grow, then runs passes until the writer is
		/// stopped and drained.
		/// </summary>
		private void DoingWrites(object parameters)
		{
			string fileName = null;
			if (parameters != null)
			{
				if (parameters is string)
				{
					fileName = (string)parameters;
				}
			}
			if (string.IsNullOrEmpty(fileName))
			{
				return;
			}
			// Waits until no file with this name exists, so an earlier log of the same name is
			// never overwritten; Dispose ends the wait.
			while (File.Exists(fileName))
			{
				if (!this.isRun)
				{
					return;
				}
				Thread.Sleep(10);
			}
			try
			{
				string indexFileName = fileName + ".index";
				using (FileStream file = File.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.Read))
				{
					using (FileStream fileIndex = File.Open(indexFileName, FileMode.Create, FileAccess.Write, FileShare.Read))
					{
						// Set only after both files are open.
						LoggerWriter.isStarted = true;
						bool statesNotEmpty = false;
						Stopwatch stopwatch = new Stopwatch();
						long countWriteBytes = 0L;
						long lastLength = 0L;
						bool run = true;
						// Keeps running after a stop while AddEntries still saw an enabled slot,
						// so loggers not yet emptied are drained before the stop line.
						while (run || statesNotEmpty)
						{
							// Read before the drain, so a pass that sees the stop also takes what was
							// buffered before it.
							run = this.isRun;
							this.AddEntries(ref statesNotEmpty);
							this.CalculateBPS(stopwatch, ref countWriteBytes);
							// Waits up to sleepTime milliseconds, or less if the handle is
							// signalled; meanwhile records keep collecting in the loggers.
							LoggerWriter.waitHandle.WaitOne(this.sleepTime);
							this.SortEntries();
							this.WriteEntries(file, fileIndex);
							// Bytes are counted only while the stopwatch runs, measured as the
							// growth of the file length, which is followed all the time.
							long length = file.Length;
							if (stopwatch.IsRunning)
							{
								countWriteBytes += length - lastLength;
							}
							lastLength = length;
						}
						// Written as plain text with no index record, so the index lists only
						// drained records.
						this.LoggerEntry("Stop Logging.", file);
					}
				}
				return;
			}
			catch (Exception ex)
			{
				// Any I/O failure stops the writer and writes the error to a ".logger.crash" file
				// next to the log, when that file can be written.
				this.isRun = false;
				this.countMyEntry++;
				try
				{
					File.WriteAllText(fileName + ".logger.crash", this.Formating("Exception in LoggerWriter: " + ex.Message + "\n" + ex.StackTrace, DateTime.Now, Thread.CurrentThread.ManagedThreadId, LoggerLevel.ERROR, this.countMyEntry));
				}
				catch (Exception)
				{
				}
				return;
			}
			finally
			{
				// Runs after both the normal path and the crash path, releasing the slots and the
				// instance.
				this.DisposeThread();
			}
		}
		/// <summary>
		/// Called once per pass. While the stopwatch runs and more than bpsUpdateInterval
		/// milliseconds have passed, it sets bytesPerSecond to bytes over seconds, resets the
		/// count, and restarts the stopwatch only if BPS is still enabled; e.g. 30000 bytes in 600
		/// ms gives 30000 / 0.6 = 50000. A stopped stopwatch is started when BPS is enabled, so
		/// counting begins on the next pass.
		/// </summary>
		[Il2CppSetOption(Option.NullChecks, false)]
		[Il2CppSetOption(Option.ArrayBoundsChecks, false)]
		private void CalculateBPS(Stopwatch stopwatchBPS, ref long countWriteBytes)
		{
			if (stopwatchBPS.IsRunning)
			{
				long elapsedMilliseconds = stopwatchBPS.ElapsedMilliseconds;
				if (elapsedMilliseconds > this.bpsUpdateInterval)
				{
					this.bytesPerSecond = (int)(countWriteBytes / ((double)elapsedMilliseconds * 0.001f));
					stopwatchBPS.Reset();
					countWriteBytes = 0L;
					if (this.enabledBPS)
					{
						stopwatchBPS.Start();
					}
				}
				return;
			}
			if (this.enabledBPS)
			{
				stopwatchBPS.Start();
			}
		}
		/// <summary>
		/// Copies pending records from every enabled slot into entries, clearing each copied record
		/// in its logger's buffer. statesNotEmpty reports whether any slot was still enabled. The
		/// pass stops as soon as the entry pool is full and leaves the remaining slots for the next
		/// pass.
		/// </summary>
		[Il2CppSetOption(Option.NullChecks, false)]
		[Il2CppSetOption(Option.ArrayBoundsChecks, false)]
		private void AddEntries(ref bool statesNotEmpty)
		{
			statesNotEmpty = false;
			// Snapshot of the count, so a slot added during this pass is first read on the next
			// pass.
			int count = this.countStates;
			for (int i = 0; i < count; i++)
			{
				LoggerWriter.LoggerState loggerState = this.states[i];
				if (loggerState.isEnable)
				{
					statesNotEmpty = true;
					InternalLogger logger = loggerState.logger;
					RecordLine[] records = logger.records;
					bool isDrained;
					// While the logger is marked resetting, nothing is taken from it and its
					// buffer counts as drained.
					if (!logger.isResetting)
					{
						int start = loggerState.start;
						// Reads only up to the logger's next index as it stands now; later records
						// wait for a later pass.
						int next = logger.next;
						while (start < next)
						{
							RecordLine recordLine = records[start++];
							// Number 0 marks a record emptied by RecordLine.Clear, which is
							// skipped.
							if (recordLine.number > 0)
							{
								LoggerWriter.Entry entry = this.entries[this.countEntry];
								entry.time = recordLine.time;
								entry.title = recordLine.title;
								entry.threadId = logger.myThread.ManagedThreadId;
								entry.number = recordLine.number;
								entry.level = recordLine.level;
								// An empty debugData string becomes null, so WriteEntries writes
								// no debug text for it.
								entry.debugData = ((recordLine.debugData == null || recordLine.debugData.Length == 0) ? null : recordLine.debugData);
								entry.debugDataASCII = recordLine.debugAscii;
								entry.debugLines = recordLine.debugLines;
								entry.stackTrace = recordLine.stackTrace;
								recordLine.Clear();
								this.countEntry++;
								// start already points past the copied record, so the next pass
								// resumes at the following one.
								if (this.countEntry >= this.entriesBufferSize)
								{
									break;
								}
							}
						}
						loggerState.start = start;
						// Reaching the end of the logger's buffer hands it back: it is marked
						// resetting and unblocked, and this slot reads from index 0 again.
						if (start >= logger.bufferSize)
						{
							logger.isResetting = true;
							logger.isBlocked = false;
							loggerState.start = 0;
						}
						isDrained = (start >= logger.next);
						if (this.countEntry >= this.entriesBufferSize)
						{
							break;
						}
					}
					else
					{
						logger.isBlocked = false;
						isDrained = true;
					}
					// A slot is released only when the writer is stopping or the logger's thread
					// has ended, and only once the slot is drained. Until then it stays enabled
					// and keeps the outer loop running.
					if (!this.isRun || !loggerState.logger.myThread.IsAlive)
					{
						if (isDrained)
						{
							loggerState.logger.Dispose();
							loggerState.logger = null;
							loggerState.start = 0;
							loggerState.isEnable = false;
						}
					}
				}
			}
		}
		/// <summary>
		/// Appends each filled entry as one text record: the header, the title, then a tail of
		/// debug data, ASCII bytes, debug lines and stack trace. After each record it writes that
		/// record's 37-byte index record, so index record n describes log record n. It then empties
		/// the pool and flushes both files, once per pass.
		/// </summary>
		[Il2CppSetOption(Option.NullChecks, false)]
		[Il2CppSetOption(Option.ArrayBoundsChecks, false)]
		private void WriteEntries(FileStream file, FileStream fileIndex)
		{
			for (int i = 0; i < this.countEntry; i++)
			{
				LoggerWriter.Entry entry = this.entries[i];
				int threadId = entry.threadId;
				int number = entry.number;
				uint levelValue = entry.level.Value;
				// Stream positions split the record: recordStart to titleStart is the header,
				// titleStart to tailStart the title, and tailStart to recordEnd the tail.
				long recordStart = file.Position;
				file.WriteByte(LoggerWriter.openBlock);
				IOHelper.WriteDate(entry.time, file, this.writeBuffer);
				file.Write(LoggerWriter.reopenBlock1, 0, 3);
				IOHelper.WriteUInt32((uint)threadId, file, this.writeBuffer);
				file.Write(LoggerWriter.seaparatorInBlock, 0, 3);
				IOHelper.WriteUInt32((uint)number, file, this.writeBuffer);
				file.Write(LoggerWriter.reopenBlock2, 0, 4);
				IOHelper.WriteText(entry.level.Name, file, this.writeBuffer, false);
				file.Write(LoggerWriter.closeBlock, 0, 4);
				long titleStart = file.Position;
				IOHelper.WriteText(entry.title, file, this.writeBuffer, true);
				long tailStart = file.Position;
				if (entry.debugData != null)
				{
					IOHelper.WriteText(entry.debugData, file, this.writeBuffer, true);
					// Payload references are dropped once written, so pooled entries do not hold
					// them; title and stackTrace are overwritten on the next fill.
					entry.debugData = null;
				}
				if (entry.debugDataASCII != null)
				{
					file.Write(entry.debugDataASCII, 0, entry.debugDataASCII.Length);
				}
				if (entry.debugLines != null)
				{
					int count = entry.debugLines.Count;
					for (int j = 0; j < count; j++)
					{
						entry.debugLines[j].Write(file, this.writeBuffer);
					}
				}
				entry.debugLines = null;
				// Stack trace section: a fixed marker, then one line per frame that has a method
				// with a declaring type. Each line gives the namespace, type, method, parameter
				// type names and, when known, the source file and line. Frames without these are
				// skipped.
				if (entry.stackTrace != null)
				{
					file.Write(LoggerWriter.openStackTrace, 0, 10);
					IOHelper.WriteNewLine(file, this.writeBuffer);
					for (int k = 0; k < entry.stackTrace.FrameCount; k++)
					{
						StackFrame frame = entry.stackTrace.GetFrame(k);
						if (frame != null)
						{
							MethodBase method = frame.GetMethod();
							if (method != null)
							{
								Type declaringType = method.DeclaringType;
								if (declaringType != null)
								{
									string @namespace = declaringType.Namespace;
									if (@namespace != null && @namespace.Length > 0)
									{
										IOHelper.WriteText(@namespace, file, this.writeBuffer, false);
										file.WriteByte(46);
									}
									IOHelper.WriteText(declaringType.Name, file, this.writeBuffer, false);
									file.WriteByte(58);
									IOHelper.WriteText(method.Name, file, this.writeBuffer, false);
									file.WriteByte(40);
									ParameterInfo[] parameters = method.GetParameters();
									int l = 0;
									int parameterCount = parameters.Length;
									while (l < parameterCount)
									{
										if (l > 0)
										{
											file.Write(LoggerWriter.seaparatorNextParameter, 0, 2);
										}
										IOHelper.WriteText(parameters[l].ParameterType.Name, file, this.writeBuffer, false);
										l++;
									}
									file.WriteByte(41);
									string fileName = frame.GetFileName();
									if (fileName != null && fileName.Length > 0)
									{
										file.Write(LoggerWriter.openStackTraceBlock, 0, 2);
										IOHelper.WriteText(fileName, file, this.writeBuffer, false);
										int fileLineNumber = frame.GetFileLineNumber();
										// A line number of 0 means unknown, so it is left out.
										if (fileLineNumber > 0)
										{
											file.WriteByte(58);
											IOHelper.WriteText(fileLineNumber.ToString(), file, this.writeBuffer, false);
										}
										file.WriteByte(LoggerWriter.closeStackTraceBlock);
									}
									IOHelper.WriteNewLine(file, this.writeBuffer);
								}
							}
						}
					}
					IOHelper.WriteNewLine(file, this.writeBuffer);
				}
				long recordEnd = file.Position;
				// Index fields are written little-endian, lowest byte first; e.g. threadId 0x0102
				// gives the bytes 02 01 00 00.
				this.indexWriteBuffer[0] = (byte)entry.time;
				this.indexWriteBuffer[1] = (byte)(entry.time >> 8);
				this.indexWriteBuffer[2] = (byte)(entry.time >> 16);
				this.indexWriteBuffer[3] = (byte)(entry.time >> 24);
				this.indexWriteBuffer[4] = (byte)(entry.time >> 32);
				this.indexWriteBuffer[5] = (byte)(entry.time >> 40);
				this.indexWriteBuffer[6] = (byte)(entry.time >> 48);
				this.indexWriteBuffer[7] = (byte)(entry.time >> 56);
				fileIndex.Write(this.indexWriteBuffer, 0, 8);
				this.indexWriteBuffer[0] = (byte)threadId;
				this.indexWriteBuffer[1] = (byte)(threadId >> 8);
				this.indexWriteBuffer[2] = (byte)(threadId >> 16);
				this.indexWriteBuffer[3] = (byte)(threadId >> 24);
				fileIndex.Write(this.indexWriteBuffer, 0, 4);
				this.indexWriteBuffer[0] = (byte)number;
				this.indexWriteBuffer[1] = (byte)(number >> 8);
				this.indexWriteBuffer[2] = (byte)(number >> 16);
				this.indexWriteBuffer[3] = (byte)(number >> 24);
				fileIndex.Write(this.indexWriteBuffer, 0, 4);
				this.indexWriteBuffer[0] = (byte)levelValue;
				this.indexWriteBuffer[1] = (byte)(levelValue >> 8);
				this.indexWriteBuffer[2] = (byte)(levelValue >> 16);
				this.indexWriteBuffer[3] = (byte)(levelValue >> 24);
				fileIndex.Write(this.indexWriteBuffer, 0, 4);
				this.indexWriteBuffer[0] = (byte)recordStart;
				this.indexWriteBuffer[1] = (byte)(recordStart >> 8);
				this.indexWriteBuffer[2] = (byte)(recordStart >> 16);
				this.indexWriteBuffer[3] = (byte)(recordStart >> 24);
				this.indexWriteBuffer[4] = (byte)(recordStart >> 32);
				this.indexWriteBuffer[5] = (byte)(recordStart >> 40);
				this.indexWriteBuffer[6] = (byte)(recordStart >> 48);
				this.indexWriteBuffer[7] = (byte)(recordStart >> 56);
				fileIndex.Write(this.indexWriteBuffer, 0, 8);
				// The header length, which is the title's offset from the record start, is stored
				// in a single byte, so only its low eight bits are kept.
				this.indexWriteBuffer[0] = (byte)(titleStart - recordStart);
				fileIndex.Write(this.indexWriteBuffer, 0, 1);
				// Title and tail lengths are stored as 32-bit values; an entry with no tail data
				// stores 0.
				int titleLength = (int)(tailStart - titleStart);
				this.indexWriteBuffer[0] = (byte)titleLength;
				this.indexWriteBuffer[1] = (byte)(titleLength >> 8);
				this.indexWriteBuffer[2] = (byte)(titleLength >> 16);
				this.indexWriteBuffer[3] = (byte)(titleLength >> 24);
				fileIndex.Write(this.indexWriteBuffer, 0, 4);
				int tailLength = (int)(recordEnd - tailStart);
				this.indexWriteBuffer[0] = (byte)tailLength;
				this.indexWriteBuffer[1] = (byte)(tailLength >> 8);
				this.indexWriteBuffer[2] = (byte)(tailLength >> 16);
				this.indexWriteBuffer[3] = (byte)(tailLength >> 24);
				fileIndex.Write(this.indexWriteBuffer, 0, 4);
			}
			this.countEntry = 0;
			file.Flush();
			fileIndex.Flush();
		}
		/// <summary>
		/// Orders the filled entries by time with a cocktail sort: a forward pass moves the latest
		/// entry to the end, a backward pass moves the earliest to the front, and both ends shrink.
		/// Only strictly greater times are swapped, so equal times keep their drain order; e.g.
		/// times 5a, 3, 5b become 3, 5a, 5b.
		/// </summary>
		[Il2CppSetOption(Option.NullChecks, false)]
		[Il2CppSetOption(Option.ArrayBoundsChecks, false)]
		private void SortEntries()
		{
			int i = 0;
			int last = this.countEntry - 1;
			while (i <= last)
			{
				for (int j = i; j < last; j++)
				{
					int next = j + 1;
					if (this.entries[j].time > this.entries[next].time)
					{
						this.tmpEntry = this.entries[j];
						this.entries[j] = this.entries[next];
						this.entries[next] = this.tmpEntry;
					}
				}
				last--;
				for (int k = last; k > i; k--)
				{
					int previous = k - 1;
					if (this.entries[previous].time > this.entries[k].time)
					{
						this.tmpEntry = this.entries[k];
						this.entries[k] = this.entries[previous];
						this.entries[previous] = this.tmpEntry;
					}
				}
				i++;
			}
		}
		/// <summary>
		/// Releases what the writer thread owns: it disposes each logger still in a slot, closes
		/// the wake handle, and resets the counters and buffers.
		/// </summary>
		private void DisposeThread()
		{
			for (int i = 0; i < this.countStates; i++)
			{
				LoggerWriter.LoggerState loggerState = this.states[i];
				if (loggerState.logger != null)
				{
					loggerState.logger.Dispose();
				}
			}
			this.states = null;
			LoggerWriter.waitHandle.Close();
			this.entries = null;
			this.countEntry = 0;
			this.countStates = 0;
			this.countMyEntry = 0;
			this.bytesPerSecond = 0;
			this.bpsUpdateInterval = 0;
			this.enabledBPS = false;
			LoggerWriter.waitHandle = null;
			LoggerWriter.isSleep = false;
			this.writingThread = null;
			// A writer stopped by an error, not by Dispose, still holds the one instance; it gives
			// it up only now, after its wake handle, so the next writer can start.
			if (LoggerWriter.instance == this)
			{
				LoggerWriter.instance = null;
			}
			// Cleared last, so a constructor spinning on it builds its wake handle only after this
			// one has been closed and nulled.
			LoggerWriter.isStarted = false;
		}
		/// <summary>
		/// Writes one SYSTEM-level line in the record header layout, numbered from countMyEntry,
		/// and flushes it.
		/// </summary>
		private void LoggerEntry(string title, FileStream file)
		{
			this.countMyEntry++;
			IOHelper.WriteText(this.Formating(title, DateTime.Now, Thread.CurrentThread.ManagedThreadId, LoggerLevel.SYSTEM, this.countMyEntry), file, this.writeBuffer, true);
			file.Flush();
		}
		/// <summary>
		/// Placeholder {4} puts index right after threadId, though it is the fifth argument.
		/// </summary>
		private string Formating(string title, DateTime time, int threadId, LoggerLevel.Level level, int index)
		{
			return string.Format("[{0}] [{1} : {4}] [\"{2}\"]: {3}", new object[]
			{
				time.ToString(LoggerWriter.TimeFomat),
				threadId,
				level.Name,
				title,
				index
			});
		}
		static LoggerWriter()
		{
			UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
		}
		/// <summary>
		/// Pooled copy of one record, plus the id of the thread whose logger produced it.
		/// </summary>
		private sealed class Entry
		{
			public long time;
			public string title;
			public int threadId;
			public LoggerLevel.Level level;
			public int number;
			public string debugData;
			public byte[] debugDataASCII;
			public List<DebugLine> debugLines;
			public StackTrace stackTrace;
		}
		/// <summary>
		/// Read cursor for one logger. Its fields are volatile because Add writes them on producer
		/// threads under lockForAdd, while the writer thread reads them without the lock.
		/// </summary>
		private sealed class LoggerState
		{
			public volatile InternalLogger logger;
			/// <summary>
			/// Index of the next record to read in the logger's records array.
			/// </summary>
			public volatile int start;
			public volatile bool isEnable;
			public LoggerState()
			{
				this.isEnable = false;
				this.logger = null;
				this.start = 0;
			}
			public void Insert(InternalLogger logger)
			{
				this.logger = logger;
				this.start = 0;
				this.isEnable = true;
			}
		}
	}
}
