/*
 * Drives the stream sockets against a local Stubs.GameServer using two helper buffers.
 * RawSendBuffer writes each command as its seq byte and body, and RecordingBuffer queues each
 * received frame body for the test to take in order. The tests connect, send, ping, disconnect and
 * reconnect TCP and UDP streams, check how incoming bytes are split into frames, and record dump
 * files that DumpReader replays into two recording buffers. Events are turned into
 * ManualResetEventSlim signals that Wait takes with a five-second limit and then resets, so the
 * same signal can be waited on again after the next connect.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PrideRen.Net;
using PrideRen.NetModule.StreamSocket;
using Xunit;

namespace PrideRen.Tests
{
	/// <summary>A command whose body is its seq byte, then its bytes; with null bytes, empty.</summary>
	class RawCommand : StreamCommand
	{
		public readonly byte[] body;
		public RawCommand(params byte[] body) { this.body = body; }
	}

	class RawSendBuffer : StreamSocketBuffer
	{
		public RawSendBuffer() : base(1024, null) { }

		public override void Serialize(StreamCommand command) {
			// Writing starts at startPosition so bytes the base buffer keeps before it are left
			// alone; a RawCommand(1, 1) with seq 0 becomes the bytes 0, 1, 1.
			stream.Position = startPosition;
			byte[] body = ((RawCommand)command).body;
			if (body != null) {
				stream.WriteByte((byte)command.seq);
				stream.Write(body, 0, body.Length);
			}
			// AfterSerialize gets the end position; with a null body that equals startPosition,
			// giving an empty frame.
			AfterSerialize((int)stream.Position);
		}
	}

	/// <summary>Keeps the body of each frame it is handed.</summary>
	class RecordingBuffer : StreamSocketBuffer
	{
		public readonly BlockingCollection<byte[]> frames = new BlockingCollection<byte[]>();

		public RecordingBuffer() : base(1024, null) { }

		public override void Deserialize() {
			BeforeDeserialize();
			// Keeps the bytes from startPosition up to Size, copied into a new array so later
			// reuse of the buffer leaves queued frames unchanged.
			frames.Add(GetBuffer.Skip(startPosition).Take(Size - startPosition).ToArray());
		}

		/// <summary>
		/// Blocks up to timeoutMs for the next frame and fails the test if none comes.
		/// </summary>
		public byte[] Next(int timeoutMs = 5000) {
			byte[] frame;
			Assert.True(frames.TryTake(out frame, timeoutMs), "no frame arrived");
			return frame;
		}
	}

	public class Part004SocketTests
	{
		internal static ConnectionInfo Loopback(int port) {
			return ConnectionInfo.ParseSocketInfo("127.0.0.1:" + port);
		}

		internal static void Wait(ManualResetEventSlim signal) {
			Assert.True(signal.Wait(5000), "event not raised");
			// Reset after a successful wait so the next Wait on the same signal needs a new event.
			signal.Reset();
		}

		[Fact]
		public void TcpStreamSendsInOrderPingsMeasuresAndConnectsAgain() {
			using (var server = new Stubs.GameServer()) {
				var received = new RecordingBuffer();
				// Ping every 100 ms and metrics every 200 ms keep the waits below short.
				var socket = new ThreadStreamSocket(new RawSendBuffer(), received, pingInterval: 100, metricsUpdateInterval: 200);
				var connected = new ManualResetEventSlim();
				var disconnected = new ManualResetEventSlim();
				var pinged = new ManualResetEventSlim();
				double sentRate = 0;
				socket.Connected += connected.Set;
				socket.Disconnected += disconnected.Set;
				socket.Ping += c => pinged.Set();
				// Only the largest send rate seen is kept; the test needs it to have gone above
				// zero once.
				socket.Metrics += (ms, send, recv, cmds) => sentRate = Math.Max(sentRate, send);
				try {
					var ping = new RawCommand(9);
					socket.Connect(Loopback(server.TcpPort), ping);
					Wait(connected);
					// AddCommand returns the seq it assigned, here 0, 1 and 2 in order, and each
					// echoed frame starts with that seq.
					Assert.Equal(0, socket.AddCommand(new RawCommand(1, 1)));
					Assert.Equal(1, socket.AddCommand(new RawCommand(2)));
					Assert.Equal(2, socket.AddCommand(new RawCommand(3, 3, 3)));
					Assert.Equal(new byte[] { 0, 1, 1 }, received.Next());
					Assert.Equal(new byte[] { 1, 2 }, received.Next());
					Assert.Equal(new byte[] { 2, 3, 3, 3 }, received.Next());

					// Pings start only once PingEnabled is set; the ping command's body byte 9
					// follows its seq in the echo.
					socket.PingEnabled = true;
					Wait(pinged);
					Assert.Equal(9, received.Next()[1]);
					Assert.True(SpinWait.SpinUntil(() => sentRate > 0, 3000), "no metrics");

					socket.Disconnect();
					Wait(disconnected);
					// A dump file that cannot be opened leaves the session undumped.
					socket.DumpFileName = Path.Combine(Path.GetTempPath(), "prideren-004-" + Guid.NewGuid().ToString("N"), "session.tcp");
					socket.Connect(Loopback(server.TcpPort), ping);
					Wait(connected);
					socket.AddCommand(new RawCommand(4));
					Assert.Equal(4, received.Next()[1]);

					// A peer that closes the connection ends the session, with nothing to send.
					socket.Disconnect();
					Wait(disconnected);
					// A listener on port 0 gets a free port; accepting and closing at once makes
					// the peer end the connection, and no ping command is passed.
					var listener = new TcpListener(IPAddress.Loopback, 0);
					listener.Start();
					socket.Connect(Loopback(((IPEndPoint)listener.LocalEndpoint).Port), null);
					listener.AcceptTcpClient().Close();
					listener.Stop();
					Wait(disconnected);

					// A handler that throws ends the thread: the stream then refuses commands.
					socket.Connected += () => throw new InvalidOperationException("handler");
					socket.Connect(Loopback(server.TcpPort), null);
					Wait(connected);
					// A return of -1 means the command was refused; the loop retries every 50 ms
					// because the thread may end a little after the throw.
					Assert.True(SpinWait.SpinUntil(() => { Thread.Sleep(50); return socket.AddCommand(new RawCommand(5)) == -1; }, 5000), "commands taken after the thread ended");
					socket.Disconnect();
				} finally {
					socket.Dispose();
				}
			}
		}

		[Fact]
		public void TcpStreamJoinsSplitAndPackedFramesAndDropsKeepalives() {
			using (var server = new Stubs.GameServer()) {
				var received = new RecordingBuffer();
				var socket = new ThreadStreamSocket(new RawSendBuffer(), received);
				try {
					socket.Connect(Loopback(server.TcpPort), null);
					// An empty command is sent and its echo taken first, so the connection is
					// known to be up before the raw pushes.
					socket.AddCommand(new RawCommand());
					received.Next();

					// One frame in three writes, the prefix itself split.
					server.Push(new byte[] { 0, 0 });
					Thread.Sleep(50);
					server.Push(new byte[] { 0, 3, 7 });
					Thread.Sleep(50);
					server.Push(new byte[] { 8, 9 });
					Assert.Equal(new byte[] { 7, 8, 9 }, received.Next());

					// Two frames and a keepalive in one write.
					server.Push(new byte[] { 0, 0, 0, 1, 5, 0, 0, 0, 0, 0, 0, 0, 2, 6, 6 });
					// The push holds 0, 0, 0, 1 with 5, then 0, 0, 0, 0 as a zero-length keepalive
					// that yields no frame, then 0, 0, 0, 2 with 6, 6.
					Assert.Equal(new byte[] { 5 }, received.Next());
					Assert.Equal(new byte[] { 6, 6 }, received.Next());
					// No third frame within 200 ms shows the keepalive was dropped.
					Assert.False(received.frames.TryTake(out _, 200));
				} finally {
					socket.Dispose();
				}
			}
		}

		[Fact]
		public void UdpStreamBindsEntersReceivesAndBindsAgainAfterSilence() {
			using (var server = new Stubs.GameServer()) {
				int binds = 0;
				IPEndPoint firstBind = null;
				// Counts server-side binds and keeps the endpoint of the first, parsed from the
				// text after the 15-character "udp: bind from " prefix.
				server.Log = line => {
					if (line.StartsWith("udp: bind from ") && Interlocked.Increment(ref binds) == 1)
						firstBind = IPEndPoint.Parse(line.Substring(15));
				};
				var received = new RecordingBuffer();
				var udp = new ThreadStreamUDP(new RawSendBuffer(), received);
				var connected = new ManualResetEventSlim();
				var disconnected = new ManualResetEventSlim();
				var reconnecting = new ManualResetEventSlim();
				udp.Connected += connected.Set;
				udp.Disconnected += disconnected.Set;
				udp.Reconnecting += reconnecting.Set;
				try {
					// The 0xE command is sent on connect to enter; its echo shows 0xE at byte 1,
					// after the seq.
					udp.Connect(Loopback(server.UdpPort), new RawCommand(0xE), null);
					Wait(connected);
					Assert.Equal(0xE, received.Next()[1]);
					udp.AddCommand(new RawCommand(1, 2));
					Assert.Equal(new byte[] { 1, 1, 2 }, received.Next());

					// Five seconds without a frame: the stream closes its socket, binds again and
					// re-enters, undumped where the dump file cannot be opened.
					udp.DumpFileName = Path.Combine(Path.GetTempPath(), "prideren-004-" + Guid.NewGuid().ToString("N"), "session.udp");
					// Eight seconds covers the five of silence plus the rebind.
					Assert.True(reconnecting.Wait(8000), "no rebind after silence");
					// Binding a new socket to the first bind's endpoint succeeds only once the
					// stream has closed its old socket.
					using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
						probe.Bind(firstBind);
					Wait(connected);
					Assert.Equal(0xE, received.Next()[1]);
					// Exactly two binds: the first connect and the one after the silence.
					Assert.Equal(2, binds);

					// An empty frame answering enter enters too.
					disconnected.Reset();
					udp.Disconnect();
					Wait(disconnected);
					// A null body makes the enter command serialize as an empty frame.
					udp.Connect(Loopback(server.UdpPort), new RawCommand(null), null);
					Wait(connected);
				} finally {
					udp.Dispose();
				}
			}
		}

		[Fact]
		public void DumpReaderReplaysARecordedSessionScaledOrAtOnce() {
			string dir = Path.Combine(Path.GetTempPath(), "prideren-004-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string dump = Path.Combine(dir, "session.tcp");
			try {
				using (var server = new Stubs.GameServer()) {
					var received = new RecordingBuffer();
					var socket = new ThreadStreamSocket(new RawSendBuffer(), received);
					var disconnected = new ManualResetEventSlim();
					socket.Disconnected += disconnected.Set;
					socket.DumpFileName = dump;
					try {
						socket.Connect(Loopback(server.TcpPort), null);
						socket.AddCommand(new RawCommand(1));
						received.Next();
						Thread.Sleep(300);
						socket.AddCommand(new RawCommand(2));
						received.Next();
						socket.Disconnect();
						Wait(disconnected);
					} finally {
						socket.Dispose();
					}
				}

				// With notWait the replay runs at once and must take under 300 ms; without it and
				// with scale 2, the recorded 300 ms gap must make it last at least 500 ms.
				long notWaitMs = Replay(dump, true, 1f, out var sent, out var got);
				// Each record reads as seq-body, 0-1 and 1-2, in both directions, since the server
				// echoes each command.
				Assert.Equal(new[] { "0-1", "1-2" }, sent);
				Assert.Equal(new[] { "0-1", "1-2" }, got);
				long scaledMs = Replay(dump, false, 2f, out sent, out got);
				Assert.Equal(2, got.Length);
				Assert.True(scaledMs >= 500, "scaled replay took " + scaledMs + " ms");
				Assert.True(notWaitMs < 300, "notWait replay took " + notWaitMs + " ms");
			} finally {
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void DumpReaderOnAMissingFileEndsWithNothingReplayed() {
			string missing = Path.Combine(Path.GetTempPath(), "prideren-004-" + Guid.NewGuid().ToString("N") + ".tcp");
			// A missing file still raises End, with nothing replayed in either direction.
			Replay(missing, true, 1f, out var sent, out var got);
			Assert.Empty(sent);
			Assert.Empty(got);

			// Break after the end, or on a reader refused its arguments, does nothing.
			var ended = new ManualResetEventSlim();
			var reader = new DumpReader(missing, new RecordingBuffer(), new RecordingBuffer(), true);
			reader.End += ended.Set;
			Wait(ended);
			reader.Break();
			new DumpReader(null, new RecordingBuffer(), new RecordingBuffer(), true).Break();
		}

		[Fact]
		public void DumpsStampRecordsInMillisecondsSinceTheEpoch() {
			string dir = Path.Combine(Path.GetTempPath(), "prideren-004-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			try {
				using (var server = new Stubs.GameServer()) {
					var tcpReceived = new RecordingBuffer();
					var udpReceived = new RecordingBuffer();
					var tcp = new ThreadStreamSocket(new RawSendBuffer(), tcpReceived);
					var udp = new ThreadStreamUDP(new RawSendBuffer(), udpReceived);
					var tcpDisconnected = new ManualResetEventSlim();
					var udpDisconnected = new ManualResetEventSlim();
					tcp.Disconnected += tcpDisconnected.Set;
					udp.Disconnected += udpDisconnected.Set;
					tcp.DumpFileName = Path.Combine(dir, "session.tcp");
					udp.DumpFileName = Path.Combine(dir, "session.udp");
					try {
						tcp.Connect(Loopback(server.TcpPort), null);
						tcp.AddCommand(new RawCommand(1));
						tcpReceived.Next();
						udp.Connect(Loopback(server.UdpPort), new RawCommand(0xE), null);
						udpReceived.Next();
						tcp.Disconnect();
						udp.Disconnect();
						Wait(tcpDisconnected);
						Wait(udpDisconnected);
					} finally {
						tcp.Dispose();
						udp.Dispose();
					}
				}
				// Local time, as the streams take it.
				long now = (DateTime.Now.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerMillisecond;
				// Each dump holds one byte and then an Int64 stamp at offset 1, in milliseconds
				// since 1970 local time, expected within the last minute.
				foreach (string dump in new[] { "session.tcp", "session.udp" })
					Assert.InRange(BitConverter.ToInt64(File.ReadAllBytes(Path.Combine(dir, dump)), 1), now - 60000, now);
			} finally {
				Directory.Delete(dir, true);
			}
		}

		/// <summary>
		/// Builds a DumpReader over two recording buffers, one for sent and one for received
		/// records, times it until End, and returns the milliseconds taken with each record given
		/// as its bytes joined by dashes.
		/// </summary>
		static long Replay(string dump, bool notWait, float scale, out string[] sent, out string[] got) {
			var sendRecords = new RecordingBuffer();
			var receiveRecords = new RecordingBuffer();
			var end = new ManualResetEventSlim();
			Stopwatch watch = Stopwatch.StartNew();
			// Subscribed as the modules do, after the reading thread started: it may be done already.
			new DumpReader(dump, sendRecords, receiveRecords, notWait, scale).End += end.Set;
			Assert.True(end.Wait(5000), "replay did not end");
			long ms = watch.ElapsedMilliseconds;
			sent = sendRecords.frames.Select(f => string.Join("-", f)).ToArray();
			got = receiveRecords.frames.Select(f => string.Join("-", f)).ToArray();
			return ms;
		}
	}
}
