/*
 * Drives StreamLuasrv against the stub game server over TCP, with and without compression. It
 * covers connecting again after Disconnect, after a failed Connect and after the server drops the
 * client, and it covers replaying a recorded session. EventLog subscribes to event types and
 * records each publish by name. Its Saw method pumps the dispatcher on the TestHost main thread
 * until enough publishes are seen, so events queued for the main thread get delivered.
 * LuasrvHandler marks the handshake on an echoed enter and queues every message for Next. Each
 * test resets GlobalEvents and the provider first, and disposes the StreamLuasrv in a finally
 * block, which clears StreamLuasrv.Get.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using PrideRen.EventModel;
using PrideRen.NetModule.StreamLuasrv;
using PrideRen.StreamSerialization.TreeNodeContainer;
using Xunit;

namespace PrideRen.Tests
{
	/// <summary>Names of the events published, and whether any came off the main thread.</summary>
	class EventLog
	{
		/// <summary>
		/// Managed thread id of the TestHost main thread; each watched event compares the
		/// publishing thread against it.
		/// </summary>
		readonly int mainThread;
		public readonly ConcurrentQueue<string> names = new ConcurrentQueue<string>();
		public volatile bool offMain;

		public EventLog() {
			// Lets the events a module disposed by an earlier test still had queued go out first.
			TestHost.Pump(() => false, 300);
			// OnMain waits for the lambda to finish, so id is already set when it is copied below.
			int id = 0;
			TestHost.OnMain(() => id = Thread.CurrentThread.ManagedThreadId);
			mainThread = id;
		}

		/// <summary>
		/// PublisherThread runs the callback on whichever thread publishes. offMain therefore
		/// records any publish away from the main thread, and the queued name is what Saw counts.
		/// Returns this so calls can be chained.
		/// </summary>
		public EventLog Watch<T>() where T : CompositeEvent, new() {
			GlobalEvents.GetEvent<T>().Subscribe(() => {
				offMain |= Thread.CurrentThread.ManagedThreadId != mainThread;
				names.Enqueue(typeof(T).Name);
			}, ThreadOption.PublisherThread, true);
			return this;
		}

		/// <summary>
		/// Pumps until at least the given number of T events has been seen, or 5000 ms pass. Counts
		/// are cumulative, so a second connect needs times set to 2.
		/// </summary>
		public bool Saw<T>(int times = 1) {
			return TestHost.Pump(() => names.Count(n => n == typeof(T).Name) >= times);
		}
	}

	/// <summary>Takes the echoed enter as the handshake and keeps every message.</summary>
	class LuasrvHandler : StreamLuasrv.IHandler
	{
		public volatile bool handshaked;
		/// <summary>
		/// Incremented with Interlocked; the reconnect test polls it to count how many enters came
		/// back.
		/// </summary>
		public int enters;
		public readonly BlockingCollection<TreeNode> messages = new BlockingCollection<TreeNode>();

		public bool IsHandshaked { get { return handshaked; } }

		/// <summary>
		/// An enter marks the handshake and is counted, and it is still queued like any other
		/// message.
		/// </summary>
		public void OnDeserialize(TreeNode treeNode) {
			if (treeNode.ExtractString("cmd") == "enter") {
				handshaked = true;
				Interlocked.Increment(ref enters);
			}
			messages.Add(treeNode);
		}

		public TreeNode Next() {
			TreeNode message;
			// Fails the test if no message arrives within 5000 ms.
			Assert.True(messages.TryTake(out message, 5000), "no message arrived");
			return message;
		}
	}

	public class Part012LuasrvTests
	{
		static void Connect(StreamLuasrv luasrv, Stubs.GameServer server) {
			luasrv.Connect("dev", "c1", "k", "en", "test", Part004SocketTests.Loopback(server.TcpPort));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void SessionHandshakesEchoesCommandsAndConnectsAgain(bool compress) {
			TestHost.FreshEvents();
			CodegenTests.UseProvider();
			var events = new EventLog().Watch<StreamLuasrvConnected>().Watch<StreamLuasrvDisconnected>();
			var handler = new LuasrvHandler();
			using (var server = new Stubs.GameServer()) {
				var luasrv = new StreamLuasrv(handler, useCompression: compress);
				try {
					Assert.Same(luasrv, StreamLuasrv.Get);
					// Before Connect, Send returns -1.
					Assert.Equal(-1, luasrv.Send(new PingStreamCommand()));
					Connect(luasrv, server);
					TreeNode enter = handler.Next();
					// The enter echo carries the env and cid passed to Connect, with seq 0; the
					// ping below is echoed with seq 1.
					Assert.Equal(("enter", "dev", "c1", 0), (enter.ExtractString("cmd"), enter.ExtractString("env"), enter.ExtractString("cid"), enter.ExtractInt("seq")));
					Assert.True(handler.IsHandshaked);
					Assert.Equal(1, luasrv.Send(new PingStreamCommand()));
					TreeNode echo = handler.Next();
					Assert.Equal(("ping", 1), (echo.ExtractString("cmd"), echo.ExtractInt("seq")));
					Assert.True(events.Saw<StreamLuasrvConnected>());
					// The server echoes what it received. So the size before compressing the
					// outgoing ping equals the size after decompressing its echo, and the two
					// compressed sizes match likewise. Without compression, SizeBeforeCompressing
					// stays at -1.
					if (compress) {
						Assert.True(luasrv.SizeAfterCompressing > 0);
						Assert.Equal(luasrv.SizeBeforeCompressing, luasrv.SizeAfterDecompressing);
						Assert.Equal(luasrv.SizeAfterCompressing, luasrv.SizeBeforeDecompressing);
					} else {
						Assert.Equal(-1, luasrv.SizeBeforeCompressing);
					}

					luasrv.Disconnect();
					Assert.True(events.Saw<StreamLuasrvDisconnected>());
					// Cleared so that the second connect's enter has to set it again.
					handler.handshaked = false;
					Connect(luasrv, server);
					Assert.Equal("enter", handler.Next().ExtractString("cmd"));
					// The count is 2 because the first session's Connected is still in the log.
					Assert.True(events.Saw<StreamLuasrvConnected>(2));
					Assert.False(events.offMain);
				} finally {
					luasrv.Dispose();
				}
				Assert.Null(StreamLuasrv.Get);
			}
		}

		[Fact]
		public void ConnectWorksAgainAfterAFailedConnect() {
			TestHost.FreshEvents();
			CodegenTests.UseProvider();
			var handler = new LuasrvHandler();
			int port;
			// The server is disposed at once, so the first Connect targets a port with no stub
			// listening and is expected to end in StreamLuasrvError.
			using (var closed = new Stubs.GameServer())
				port = closed.TcpPort;
			var luasrv = new StreamLuasrv(handler);
			var failed = new ManualResetEventSlim();
			GlobalEvents.GetEvent<StreamLuasrvError>().Subscribe(e => failed.Set(), ThreadOption.PublisherThread, true);
			try {
				luasrv.Connect("dev", "c1", "k", "en", "test", Part004SocketTests.Loopback(port));
				// Pumps for up to 10000 ms, since the error event is delivered through the
				// dispatcher.
				Assert.True(TestHost.Pump(() => failed.IsSet, 10000), "no error");
				using (var server = new Stubs.GameServer()) {
					// Same instance, new server: the failed attempt must not stop a later Connect
					// from working.
					Connect(luasrv, server);
					Assert.Equal("enter", handler.Next().ExtractString("cmd"));
				}
			} finally {
				luasrv.Dispose();
			}
		}

		[Fact]
		public void DroppedSessionConnectsAgainUpToTheCount() {
			TestHost.FreshEvents();
			CodegenTests.UseProvider();
			var events = new EventLog().Watch<StreamLuasrvConnected>().Watch<StreamLuasrvDisconnected>();
			var handler = new LuasrvHandler();
			using (var server = new Stubs.GameServer()) {
				// Allows one reconnection; the pings turned on below run every 100 ms.
				var luasrv = new StreamLuasrv(handler, numberOfReconnections: 1, pingInterval: 100);
				try {
					Connect(luasrv, server);
					handler.Next();
					luasrv.PingEnabled = true;
					// Closing the connection from the server side should bring a second Connected
					// event and a second enter, which takes enters to 2.
					server.DropClients();
					Assert.True(events.Saw<StreamLuasrvConnected>(2), "not connected again");
					Assert.True(SpinWait.SpinUntil(() => handler.enters == 2, 5000), "enter not sent again");

					// A session ended by Disconnect stays ended.
					luasrv.Disconnect();
					// The count of 2 includes the Disconnected published when the server dropped
					// the client.
					Assert.True(events.Saw<StreamLuasrvDisconnected>(2));
					// Waits 300 ms, three ping intervals; enters staying at 2 shows that no
					// further connect happened.
					Thread.Sleep(300);
					Assert.Equal(2, handler.enters);
				} finally {
					luasrv.Dispose();
				}
			}
		}

		[Fact]
		public void ReadDumpReplaysACompressedSession() {
			TestHost.FreshEvents();
			CodegenTests.UseProvider();
			var events = new EventLog().Watch<StreamLuasrvDisconnected>();
			var handler = new LuasrvHandler();
			// A fresh directory per run, deleted with its contents in the finally block.
			string dir = Path.Combine(Path.GetTempPath(), "prideren-012-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			var luasrv = new StreamLuasrv(handler, useCompression: true);
			try {
				// Set before Connect so the compressed handshake and ping are both recorded.
				luasrv.DumpFileName = Path.Combine(dir, "session");
				using (var server = new Stubs.GameServer()) {
					Connect(luasrv, server);
					handler.Next();
					luasrv.Send(new PingStreamCommand());
					handler.Next();
					luasrv.Disconnect();
					Assert.True(events.Saw<StreamLuasrvDisconnected>());
				}

				var sent = new BlockingCollection<TreeNode>();
				// sent.Add receives each recorded outgoing message, and the handler gets the
				// recorded incoming ones. Both arrive in recorded order, as the checks below
				// expect.
				luasrv.ReadDump(sent.Add, null, true);
				Assert.Equal("enter", handler.Next().ExtractString("cmd"));
				Assert.Equal("ping", handler.Next().ExtractString("cmd"));
				Assert.True(sent.TryTake(out TreeNode first, 5000));
				Assert.True(sent.TryTake(out TreeNode second, 5000));
				Assert.Equal(("enter", "ping"), (first.ExtractString("cmd"), second.ExtractString("cmd")));
			} finally {
				luasrv.Dispose();
				Directory.Delete(dir, true);
			}
		}
	}
}
