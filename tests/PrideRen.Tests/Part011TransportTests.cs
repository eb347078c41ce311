/*
 * Runs a StreamTransport session against a local stub game server over both its TCP and UDP ports,
 * and checks what each handler and each event receives. TransportHandler serves as both the main
 * and the datagram handler. It adds each decoded frame to a blocking collection, and the tests
 * take frames from it in arrival order, waiting up to five seconds for each. Each test first
 * resets GlobalEvents and calls CodegenTests.UseProvider. It then connects and waits for the
 * echoed enter before doing anything that needs the handshake. Dispose runs in a finally block, so
 * StreamTransport.Get is cleared before the next test.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using PrideRen.NetModule.StreamTransport;
using PrideRen.StreamSerialization;
using PrideRen.StreamSerialization.Amf3Serialization;
using PrideRen.StreamSerialization.TreeNodeContainer;
using Xunit;

namespace PrideRen.Tests
{
	/// <summary>Takes the echoed enter as the handshake and keeps each frame's name and message.</summary>
	class TransportHandler : StreamTransport.IHandler
	{
		/// <summary>
		/// Set by the echoed enter and reported through IsHandshaked; the dump test clears it so
		/// that the replayed enter has to set it again.
		/// </summary>
		public volatile bool handshaked;
		/// <summary>
		/// Frames wait here until Next takes them, so a test that checks late still sees every
		/// frame in order.
		/// </summary>
		public readonly BlockingCollection<(string name, TreeNode message)> frames = new BlockingCollection<(string, TreeNode)>();

		public bool IsHandshaked { get { return handshaked; } }

		/// <summary>
		/// The transport's callback only queues what Read decodes.
		/// </summary>
		public void Deserialize(Amf3Parser parser, byte[] buffer, int startKey, int count) {
			frames.Add(Read(parser, buffer, startKey, count));
		}

		/// <summary>
		/// Decodes one frame without queueing it, so the dump replay callbacks can reuse it. The
		/// name is the UTF-8 text of count bytes starting at startKey, or null when there is no
		/// buffer. The message is null when there is no parser.
		/// </summary>
		public (string, TreeNode) Read(Amf3Parser parser, byte[] buffer, int startKey, int count) {
			TreeNode message = parser == null ? null : Serialization.Deserialize<TreeNode>(parser);
			if (message.ExtractString("cmd") == "enter") handshaked = true;
			return (buffer == null ? null : Encoding.UTF8.GetString(buffer, startKey, count), message);
		}

		/// <summary>
		/// Fails the test if no frame arrives within 5000 ms, instead of blocking forever.
		/// </summary>
		public (string name, TreeNode message) Next() {
			(string, TreeNode) frame;
			Assert.True(frames.TryTake(out frame, 5000), "no frame arrived");
			return frame;
		}
	}

	public class Part011TransportTests
	{
		static void Connect(StreamTransport transport, Stubs.GameServer server) {
			// The third argument comes back as ccid in the enter echo; the last two join the
			// loopback address with the stub's TCP and UDP ports.
			transport.Connect("dev", "c1", "cc1", "k", "en", "test", "127.0.0.1:" + server.TcpPort, "127.0.0.1:" + server.UdpPort);
		}

		[Fact]
		public void TcpAndUdpSessionEchoesCommands() {
			TestHost.FreshEvents();
			CodegenTests.UseProvider();
			var events = new EventLog().Watch<StreamTransportConnected>().Watch<StreamTransportUDPConnected>()
				.Watch<StreamTransportDisconnected>().Watch<StreamTransportUDPDisconnected>();
			var main = new TransportHandler();
			var udp = new TransportHandler();
			using (var server = new Stubs.GameServer()) {
				var transport = new StreamTransport(main, udp);
				try {
					Connect(transport, server);
					// This first DatagramConnect happens before the TCP handshake, so the UDP
					// handler must still be empty when checked below.
					transport.DatagramConnect();
					TreeNode enter = main.Next().message;
					// The echoed enter carries seq 0, and the first Send below returns 1.
					Assert.Equal(("enter", "cc1", 0), (enter.ExtractString("cmd"), enter.ExtractString("ccid"), enter.ExtractInt("seq")));
					Assert.Equal(1, transport.Send(new PingStreamCommand()));
					Assert.Equal("tPing", main.Next().message.ExtractString("cmd"));
					Assert.True(events.Saw<StreamTransportConnected>());

					// Refused before the TCP handshake, taken after it.
					Assert.Empty(udp.frames);
					// The TCP handshake has now completed, so this second DatagramConnect gets its
					// own enter echo over UDP.
					transport.DatagramConnect();
					Assert.Equal("enter", udp.Next().message.ExtractString("cmd"));
					Assert.True(events.Saw<StreamTransportUDPConnected>());
					// The second argument sends over UDP, so the echo reaches the udp handler and
					// not main.
					Assert.Equal(1, transport.Send(new PingStreamCommand(), true));
					Assert.Equal("tPing", udp.Next().message.ExtractString("cmd"));

					transport.Disconnect();
					Assert.True(events.Saw<StreamTransportDisconnected>());
					Assert.True(events.Saw<StreamTransportUDPDisconnected>());
					// Every watched event was published on the TestHost main thread.
					Assert.False(events.offMain);
				} finally {
					transport.Dispose();
				}
				// Dispose leaves no registered transport behind.
				Assert.Null(StreamTransport.Get);
			}
		}

		[Fact]
		public void StreamKeyNamesAndStringBodiesReachTheHandler() {
			TestHost.FreshEvents();
			CodegenTests.UseProvider();
			var main = new TransportHandler();
			using (var server = new Stubs.GameServer()) {
				var transport = new StreamTransport(main, new TransportHandler());
				try {
					Connect(transport, server);
					// The echoed enter carries no key name, so its name is null.
					Assert.Null(main.Next().name);
					// A cmd of streamData comes back with the name Data.
					transport.Send(new EnterStreamCommand { cmd = "streamData" });
					var frame = main.Next();
					Assert.Equal("Data", frame.name);
					Assert.Equal("streamData", frame.message.ExtractString("cmd"));

					// A string body comes as its bytes, with no parser.
					server.Push(new byte[] { 0, 0, 0, 7, 0x06, 0x0B, (byte)'h', (byte)'e', (byte)'l', (byte)'l', (byte)'o' });
					// The pushed frame starts with four bytes reading 7, the number of bytes after
					// them. Then comes 0x06, the AMF3 string marker. Next is 0x0B, which is 5
					// shifted left with the inline bit set, meaning a 5-byte string. The bytes of
					// hello follow.
					frame = main.Next();
					Assert.Equal(("hello", null), (frame.name, frame.message));
				} finally {
					transport.Dispose();
				}
			}
		}

		[Fact]
		public void SocketAndDatagramDumpsAreReplayed() {
			TestHost.FreshEvents();
			CodegenTests.UseProvider();
			var events = new EventLog().Watch<StreamTransportDisconnected>().Watch<StreamTransportUDPDisconnected>();
			var main = new TransportHandler();
			var udp = new TransportHandler();
			// Each run gets a fresh temporary directory, so no earlier dump can be replayed; the
			// finally block deletes it with its contents.
			string dir = Path.Combine(Path.GetTempPath(), "prideren-011-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			var transport = new StreamTransport(main, udp);
			try {
				// Set before Connect so the whole session, handshake included, is recorded under
				// this base name.
				transport.DumpFileName = Path.Combine(dir, "session");
				using (var server = new Stubs.GameServer()) {
					Connect(transport, server);
					main.Next();
					transport.DatagramConnect();
					udp.Next();
					transport.Send(new PingStreamCommand(), true);
					udp.Next();
					transport.Disconnect();
					Assert.True(events.Saw<StreamTransportDisconnected>());
					Assert.True(events.Saw<StreamTransportUDPDisconnected>());
				}
				// Cleared so that the replayed enter has to mark the handshake again.
				main.handshaked = false;

				var sent = new BlockingCollection<string>();
				// The callback gets each recorded outgoing frame, decoded by Read, while the
				// handler gets the recorded incoming ones. This dump holds only the enter, because
				// the ping went over UDP.
				transport.ReadSocketDump((p, b, i, n) => sent.Add(main.Read(p, b, i, n).Item2.ExtractString("cmd")), null, true);
				Assert.Equal("enter", main.Next().message.ExtractString("cmd"));
				Assert.True(sent.TryTake(out string cmd, 5000));
				Assert.Equal("enter", cmd);
				// The test treats a Send result of -2 as a sign that replay is still running, and
				// polls until it changes.
				Assert.True(SpinWait.SpinUntil(() => transport.Send(new PingStreamCommand()) != -2, 5000), "replay did not end");

				// The datagram dump holds both the enter and the UDP ping, so two frames arrive
				// each way.
				transport.ReadDatagramDump((p, b, i, n) => sent.Add(udp.Read(p, b, i, n).Item2.ExtractString("cmd")), null, true);
				Assert.Equal("enter", udp.Next().message.ExtractString("cmd"));
				Assert.Equal("tPing", udp.Next().message.ExtractString("cmd"));
				Assert.True(sent.TryTake(out cmd, 5000));
				Assert.Equal("enter", cmd);
				Assert.True(sent.TryTake(out cmd, 5000));
				Assert.Equal("tPing", cmd);
			} finally {
				transport.Dispose();
				Directory.Delete(dir, true);
			}
		}
	}
}
