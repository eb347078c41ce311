/*
 * Tests for the core library: the module registry, logging and hex dumps, the event model and its
 * thread options, the thread dispatcher, the console host's ticks, scene-scoped events, TreeNode,
 * IOHelper writers, time, type helpers and address discovery. Many of these pieces are
 * process-wide statics (ElmenexModule, Logs, GlobalEvents, BaseThreadDispatcher.Current,
 * AddressDiscoveryService). Each test resets the ones it touches, at its start or in a finally
 * block, so that no state leaks into the next test. TestHost.OnMain runs an action on the thread
 * the dispatcher treats as main, and TestHost.Pump waits until a condition holds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using PrideRen.DebugTools;
using PrideRen.EventModel;
using PrideRen.EventModelUtils;
using PrideRen.Events;
using PrideRen.FileSystem;
using PrideRen.LoggingModule;
using PrideRen.Net;
using PrideRen.Net.AddressDiscovery;
using PrideRen.Threading;
using PrideRen.BasicEvents;
using PrideRen.StreamSerialization.TreeNodeContainer;
using Xunit;

namespace PrideRen.Tests
{
	/// <summary>An ILogger that keeps what it is given.</summary>
	class CapturingLogger : ILogger
	{
		/// <summary>
		/// Each entry keeps title, payload, level and stack trace in that order; the tests read
		/// them as Item1 to Item4.
		/// </summary>
		public readonly List<Tuple<string, object, LoggerLevel.Level, StackTrace>> Entries = new List<Tuple<string, object, LoggerLevel.Level, StackTrace>>();
		public void Add(string title, object debug, LoggerLevel.Level level, StackTrace stackTrace) {
			// The lock guards the list, since entries can be added from threads other than the
			// test's.
			lock (Entries) Entries.Add(Tuple.Create(title, debug, level, stackTrace));
		}
		public void Dispose() {}
	}

	public class CoreTests
	{
		class TestModule : IModule
		{
			/// <summary>
			/// Set to false to make Register fail, because it is the value Init returns.
			/// </summary>
			public bool initResult = true;
			public bool disposed;
			public bool Init() { return initResult; }
			public void Dispose() { disposed = true; }
		}

		/// <summary>
		/// A subclass, used to show that registration is keyed by the exact type and not by base
		/// type.
		/// </summary>
		class OtherModule : TestModule {}

		[Fact]
		public void ModuleRegistry() {
			try {
				var module = new TestModule();
				Assert.True(ElmenexModule.Register(module));
				// A second module of an already registered type is refused, and the first one
				// stays the one Get returns.
				Assert.False(ElmenexModule.Register(new TestModule()));
				Assert.Same(module, ElmenexModule.Get<TestModule>());
				Assert.True(ElmenexModule.IsRegistered<TestModule>());
				Assert.False(ElmenexModule.IsRegisteredModuleByType(typeof(OtherModule)));

				// Init returning false makes Register return false and leaves the type
				// unregistered.
				Assert.False(ElmenexModule.Register(new OtherModule { initResult = false }));
				Assert.False(ElmenexModule.IsRegistered<OtherModule>());

				ElmenexModule.Dispose(module);
				Assert.True(module.disposed);
				Assert.False(ElmenexModule.IsRegistered<TestModule>());
				Assert.Null(ElmenexModule.Get<TestModule>());

				var other = new OtherModule();
				ElmenexModule.Register(other);
				ElmenexModule.DisposeAll();
				Assert.True(other.disposed);
				Assert.False(ElmenexModule.IsRegistered<OtherModule>());
			} finally {
				// DisposeAll again in finally, so a failed assertion still leaves the registry
				// empty for other tests.
				ElmenexModule.DisposeAll();
			}
		}

		[Fact]
		public void LogsReachTheInstalledLogger() {
			var logger = new CapturingLogger();
			// Dispose first so InternalInit finds no logger installed; the second InternalInit is
			// refused and reports that on the logger already in place.
			Logs.Dispose();
			Assert.True(Logs.InternalInit(logger));
			try {
				Assert.False(Logs.InternalInit(new CapturingLogger()));
				Logs.Add("verbose");
				Logs.Add("error", LoggerLevel.ERROR);
				Logs.AddFormat("{0}+{1}", LoggerLevel.INFO, 1, 2);
				Logs.Add(new InvalidOperationException("boom"));
				// With the filter at INFO's value, the INFO message below is dropped and the
				// WARNING one is kept.
				Logs.LevelFilter = LoggerLevel.INFO.Value;
				Logs.Add("filtered out", LoggerLevel.INFO);
				Logs.Add("kept", LoggerLevel.WARNING);
			} finally {
				// The static filter is put back before Dispose so it does not reach other tests.
				Logs.LevelFilter = uint.MaxValue;
				Logs.Dispose();
			}
			// Sent after Dispose, so it never reaches the captured list, which ends with "kept".
			Logs.Add("after dispose");

			var entries = logger.Entries;
			Assert.StartsWith("Unable to initialize", entries[0].Item1);
			entries.RemoveAt(0);
			Assert.Equal(new[] { "verbose", "error", "1+2", "boom", "kept" }, entries.Select(e => e.Item1));
			// "verbose" carries no stack trace, while the ERROR entry carries one whose first
			// frame is this test method, the caller of Logs.Add.
			Assert.Null(entries[0].Item4);
			Assert.NotNull(entries[1].Item4);
			Assert.Equal(nameof(LogsReachTheInstalledLogger), entries[1].Item4.GetFrame(0).GetMethod().Name);
			// The exception entry is the fourth one and is logged at the ERROR level.
			Assert.Same(LoggerLevel.ERROR, entries[3].Item3);
		}

		[Fact]
		public void HexDumpFormats() {
			var logger = new CapturingLogger();
			Logs.Dispose();
			Logs.InternalInit(logger);
			// Eighteen bytes; Encoding.ASCII turns the non-ASCII char into '?', so it dumps as 3F.
			byte[] bytes = Encoding.ASCII.GetBytes("\x01\xABHello, world!\n..");
			try {
				Logs.HexDump("none", LoggerLevel.DEBUG, bytes, 1, 3, Logs.FormatHexDump.None);
				Logs.HexDump("lower", LoggerLevel.DEBUG, bytes, 1, 3, Logs.FormatHexDump.LowecaseNoSpacingBetweenBytes);
				Logs.HexDump("simple", LoggerLevel.DEBUG, bytes, 0, 18, Logs.FormatHexDump.Simple);
				Logs.HexDump("full", LoggerLevel.DEBUG, bytes, 0, 4, Logs.FormatHexDump.Full);
				Logs.HexDump("ascii", LoggerLevel.DEBUG, bytes, 2, 5, Logs.FormatHexDump.ASCII_ONLY_WITHOUT_ADDRESS);
				Logs.HexDump("empty", LoggerLevel.DEBUG, bytes, 0, 0);
				Logs.HexDump("rest", LoggerLevel.DEBUG, bytes, 16, -1, Logs.FormatHexDump.None);
			} finally {
				Logs.Dispose();
			}
			Func<int, string> text = i => Encoding.ASCII.GetString((byte[])logger.Entries[i].Item2);
			// Offset 1, length 3 gives the bytes 3F 48 65, in upper case with None and in lower
			// case with the other format.
			Assert.Equal("3F4865\n", text(0));
			Assert.Equal("3f4865\n", text(1));
			// Simple puts 16 bytes on a line behind a hex address, with an extra space after each
			// group of four, and pads the last line to full width.
			Assert.Equal(
				"0000: 01 3F 48 65  6C 6C 6F 2C  20 77 6F 72  6C 64 21 0A \n" +
				"0010: 2E 2E                                              \n", text(2));
			// Full adds a text column after the hex, where the control byte shows as '.'.
			Assert.Equal("0000: 01 3F 48 65 " + new string(' ', 39) + " .?He\n", text(3));
			Assert.Equal("Hello\n", text(4));
			// A zero length leaves the payload null.
			Assert.Null(logger.Entries[5].Item2);
			// A negative length is the rest of the array after the offset.
			Assert.Equal("2E2E\n", text(6));
		}

		class Listener
		{
			/// <summary>
			/// Counts the calls it gets; it is the subscriber that the weak-reference check then
			/// lets the GC collect.
			/// </summary>
			public int calls;
			public void OnEvent(string payload) { calls++; }
		}

		/// <summary>
		/// Not inlined, so the only strong reference to the listener dies with this frame and the
		/// caller can check that it is collected.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		static WeakReference SubscribeWeakListener(CompositeEvent<string> evt) {
			var listener = new Listener();
			// Subscribed without the trailing true that the other subscriptions pass.
			evt.Subscribe(listener.OnEvent, ThreadOption.PublisherThread);
			evt.Publish("alive");
			Assert.Equal(1, listener.calls);
			return new WeakReference(listener);
		}

		class TextEvent : CompositeEvent<string> {}

		[Fact]
		public void EventModel() {
			TestHost.FreshEvents();
			var evt = GlobalEvents.GetEvent<TextEvent>();
			// GetEvent gives one instance per event type.
			Assert.Same(evt, GlobalEvents.GetEvent<TextEvent>());

			var got = new List<string>();
			Action<string> handler = s => got.Add(s);
			// The filter lets only "a" payloads through, so of apple and banana only apple is
			// delivered.
			SubscriptionToken token = evt.Subscribe(handler, ThreadOption.PublisherThread, true, s => s.StartsWith("a"));
			Assert.True(evt.Contains(token));
			evt.Publish("apple");
			evt.Publish("banana");
			Assert.Equal(new[] { "apple" }, got);
			// Disposing the token removes the subscription, so avocado no longer arrives.
			token.Dispose();
			Assert.False(evt.Contains(token));
			evt.Publish("avocado");
			Assert.Single(got);

			// UIThread runs in the dispatcher's Update; BackgroundThread on a pool thread.
			int mainThread = 0, backgroundThread = 0;
			evt.Subscribe(s => mainThread = Thread.CurrentThread.ManagedThreadId, ThreadOption.UIThread, true);
			evt.Subscribe(s => backgroundThread = Thread.CurrentThread.ManagedThreadId, ThreadOption.BackgroundThread, true);
			evt.Publish("x");
			// Pump runs the host until both handlers have run, and OnMain then gives the main
			// thread's id to compare against.
			Assert.True(TestHost.Pump(() => mainThread != 0 && backgroundThread != 0));
			int hostThread = 0;
			TestHost.OnMain(() => hostThread = Thread.CurrentThread.ManagedThreadId);
			Assert.Equal(hostThread, mainThread);
			Assert.NotEqual(hostThread, backgroundThread);

			// Payload-free event: subscribe, filter, unsubscribe by action.
			var plain = GlobalEvents.GetEvent<UnitySceneChangeEvent>();
			int plainCalls = 0;
			bool pass = false;
			Action plainHandler = () => plainCalls++;
			// The filter reads pass at publish time: the first Publish is skipped and the second
			// is counted.
			plain.Subscribe(plainHandler, ThreadOption.PublisherThread, true, () => pass);
			plain.Publish();
			pass = true;
			plain.Publish();
			Assert.Equal(1, plainCalls);
			// Unsubscribe by the same Action removes it and returns non-null; the Publish after it
			// is not counted.
			Assert.NotNull(plain.Unsubscribe(plainHandler));
			plain.Publish();
			Assert.Equal(1, plainCalls);
			// A payload-free subscription may have no filter reference at all.
			new EventSubscription(new DelegateReference(plainHandler, true), null).GetExecutionStrategy().Execute();
			Assert.Equal(2, plainCalls);

			// A weak subscription goes once its subscriber is collected.
			var weakEvent = new CompositeEvent<string>();
			WeakReference listener = SubscribeWeakListener(weakEvent);
			// Collect, wait for finalizers and collect again, so the listener is gone before
			// IsAlive is read.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
			Assert.False(listener.IsAlive);
		}

		[Fact]
		public void SubscriptionFromAnotherThreadIsPostedToTheDispatcher() {
			TestHost.FreshEvents();
			var evt = GlobalEvents.GetEvent<TextEvent>();
			int ranOn = 0;
			// ThreadOption.None records the main thread; publishing here posts the call there.
			TestHost.OnMain(() => evt.Subscribe(s => ranOn = Thread.CurrentThread.ManagedThreadId, true));
			evt.Publish("x");
			// The handler did not run during Publish; it runs only when the host pumps.
			Assert.Equal(0, ranOn);
			Assert.True(TestHost.Pump(() => ranOn != 0));
			Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, ranOn);
		}

		[Fact]
		public void ThreadDispatcher() {
			TestHost.FreshEvents();
			var dispatcher = BaseThreadDispatcher.Current;
			// On the main thread, InvokeOnMainThread runs its action before returning.
			bool inline = false;
			TestHost.OnMain(() => {
				Assert.True(dispatcher.IsCurrentThreadMain);
				dispatcher.InvokeOnMainThread(() => inline = true);
				Assert.True(inline);
			});

			bool fromOther = false;
			var other = new Thread(() => dispatcher.InvokeOnMainThread(() => fromOther = true));
			other.Start();
			other.Join();
			// From another thread the action is only queued, and the main thread's next Update
			// runs it.
			Assert.False(fromOther);
			TestHost.OnMain(() => dispatcher.Update(0.01f));
			Assert.True(fromOther);

			bool delayed = false;
			dispatcher.PostTask(() => delayed = true, TimeSpan.FromSeconds(0.5));
			// Delays add up across Updates: 0.3 s is below 0.5 s, so nothing runs yet; the second
			// 0.3 s brings the total to 0.6 s and the task runs.
			TestHost.OnMain(() => dispatcher.Update(0.3f));
			Assert.False(delayed);
			TestHost.OnMain(() => dispatcher.Update(0.3f));
			Assert.True(delayed);

			// An exception in a task is logged and does not stop the queue.
			bool afterThrow = false;
			dispatcher.PostTask(() => { throw new Exception("task failed"); });
			dispatcher.PostTask(() => afterThrow = true);
			TestHost.OnMain(() => dispatcher.Update(0.01f));
			Assert.True(afterThrow);

			// A background task that throws does not stop the worker.
			int background = 0;
			using (var done = new ManualResetEventSlim()) {
				dispatcher.PostBackgroundTask(() => { throw new Exception("background task failed"); });
				dispatcher.PostBackgroundTask(() => { background = Thread.CurrentThread.ManagedThreadId; done.Set(); });
				// The wait is bounded, so a dead worker fails the test instead of hanging it.
				Assert.True(done.Wait(5000));
			}
			Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, background);

			// A task posts a delayed task while another thread's Update, with a delayed task due,
			// waits for the queue: both Updates end.
			var second = new ThreadDispatcher();
			try {
				using (var running = new ManualResetEventSlim())
				using (var go = new ManualResetEventSlim()) {
					// The first task signals running, blocks on go and then posts a delayed task,
					// all while the first Update is still in progress.
					second.PostTask(() => { running.Set(); go.Wait(); second.PostTask(() => {}, TimeSpan.FromSeconds(1)); });
					// Background threads, so an Update that never returns cannot keep the test
					// process alive.
					var first = new Thread(() => second.Update(0.01f)) { IsBackground = true };
					first.Start();
					Assert.True(running.Wait(5000));
					second.PostTask(() => {}, TimeSpan.FromMilliseconds(1));
					var next = new Thread(() => second.Update(0.01f)) { IsBackground = true };
					next.Start();
					// Waits until the second Update is blocked before releasing the first task, so
					// the two meet at the point under test.
					SpinWait.SpinUntil(() => (next.ThreadState & System.Threading.ThreadState.WaitSleepJoin) != 0, 5000);
					go.Set();
					Assert.True(first.Join(5000));
					Assert.True(next.Join(5000));
				}
			} finally {
				second.Dispose();
			}
		}

		[Fact]
		public void ConsoleHostTicks() {
			TestHost.FreshEvents();
			// GlobalEvents is disposed so that EventSystemForConsole's Init can take it; the
			// failed-init test below shows the opposite case.
			GlobalEvents.Dispose();
			// The test runner keeps pool threads busy; ticks get free ones, as in a console program.
			ThreadPool.GetMinThreads(out int workers, out int ports);
			// Eight more minimum pool threads, restored in finally.
			ThreadPool.SetMinThreads(workers + 8, ports);
			try {
				Assert.True(ElmenexModule.Register(new EventSystemForConsole()));
				int ticks = 0;
				bool posted = false;
				// A tick longer than the timer's interval: the next tick does not run beside it.
				int running = 0, overlaps = 0;
				GlobalEvents.GetEvent<MainUpdate>().Subscribe(() => {
					if (Interlocked.Increment(ref running) > 1) Interlocked.Increment(ref overlaps);
					// A 250 ms sleep makes the tick overrun; overlaps counts any tick that starts
					// while another is still running.
					Thread.Sleep(250);
					Interlocked.Decrement(ref running);
				}, ThreadOption.PublisherThread, true);
				GlobalEvents.GetEvent<MainUpdate>().Subscribe(() => Interlocked.Increment(ref ticks), ThreadOption.PublisherThread, true);
				var other = new Thread(() => BaseThreadDispatcher.Current.PostTask(() => posted = true));
				other.Start();
				other.Join();
				// Waits up to 5 s for two ticks and for the task posted from the other thread,
				// which the ticks run.
				SpinWait.SpinUntil(() => ticks >= 2 && posted, 5000);
				Assert.True(ticks >= 2);
				Assert.True(posted);
				Assert.Equal(0, overlaps);
			} finally {
				ThreadPool.SetMinThreads(workers, ports);
				ElmenexModule.DisposeAll();
			}
		}

		[Fact]
		public void ConsoleHostFailedInitRunsNoTicks() {
			TestHost.FreshEvents();
			try {
				// GlobalEvents is taken, so Init fails and must leave no timer behind.
				Assert.False(ElmenexModule.Register(new EventSystemForConsole()));
				bool ran = false;
				var other = new Thread(() => BaseThreadDispatcher.Current.PostTask(() => ran = true));
				other.Start();
				other.Join();
				// 400 ms is long enough for ticks to have run if a timer had been left behind.
				Thread.Sleep(400);
				Assert.False(ran);
			} finally {
				// The task posted above is drained on the main thread, so it does not run during a
				// later test.
				TestHost.OnMain(() => BaseThreadDispatcher.Current.Update(0f));
			}
		}

		enum Kind { First, Second }
		class KindArgs : IGlobalEventArgsWithType<Kind> { public Kind type { get; set; } }
		class KindEvent : OneSceneOnlyEventEnumBased<Kind, KindEvent, KindArgs> {}
		class NameArgs : GlobalEventArgsWithString {}
		class NameEvent : OneSceneOnlyEventStringBased<NameEvent, NameArgs> {}
		class PlainSceneEvent : OneSceneOnlyEvent<PlainSceneEvent> {}

		[Fact]
		public void SceneScopedEvents() {
			TestHost.FreshEvents();
			var kinds = new List<Kind>();
			var names = new List<string>();
			int plain = 0;
			Action plainHandler = () => plain++;
			KindEvent.GlobalSubscribe(a => kinds.Add(a.type), Kind.Second);
			NameEvent.GlobalSubscribe(a => names.Add(a.type), "b");
			PlainSceneEvent.GlobalSubscribe(plainHandler);

			KindEvent.GlobalPublish(Kind.First);
			KindEvent.GlobalPublish(Kind.Second);
			NameEvent.GlobalPublish("a");
			NameEvent.GlobalPublish("b");
			PlainSceneEvent.GlobalPublish();
			// The enum-based and string-based events deliver only the key each handler subscribed
			// with.
			Assert.Equal(new[] { Kind.Second }, kinds);
			Assert.Equal(new[] { "b" }, names);
			Assert.Equal(1, plain);

			PlainSceneEvent.GlobalUnsubscribe(plainHandler);
			PlainSceneEvent.GlobalPublish();
			Assert.Equal(1, plain);

			// A scene change drops the one-scene-only subscriptions, so the publishes after it add
			// nothing.
			GlobalEvents.GetEvent<UnitySceneChangeEvent>().Publish();
			KindEvent.GlobalPublish(Kind.Second);
			NameEvent.GlobalPublish("b");
			Assert.Single(kinds);
			Assert.Single(names);
		}

		[Fact]
		public void TreeNodeValues() {
			var dictionary = new TreeNode();
			dictionary.CreateDictionary();
			var list = new TreeNode();
			list.CreateList();
			list.ListValue.Add(new TreeNode(1L));
			list.ListValue.Add(new TreeNode("два"));
			dictionary.DictionaryValue["list"] = list;
			dictionary.DictionaryValue["flag"] = new TreeNode(true);
			dictionary.DictionaryValue["number"] = new TreeNode(2.5);
			dictionary.DictionaryValue["none"] = new TreeNode();

			Assert.True(dictionary.ExtractBool("flag"));
			Assert.Equal(2.5, dictionary.ExtractDouble("number"));
			// A missing key gives the default passed in, here 7 or the list node.
			Assert.Equal(7, dictionary.ExtractInt("missing", 7));
			Assert.Equal("два", dictionary.ExtractNode("list").ListValue[1].StringValue);
			Assert.Same(list, dictionary.ExtractNode("missing", list));

			var same = new TreeNode();
			same.CreateDictionary();
			foreach (var pair in dictionary.DictionaryValue) same.DictionaryValue[pair.Key] = pair.Value;
			Assert.True(dictionary.Equals(same));
			same.DictionaryValue["number"] = new TreeNode(2.5000000001);
			// Doubles compare with a tolerance: 2.5 and 2.5000000001 are equal, but a long 3 is
			// not.
			Assert.True(dictionary.Equals(same));
			same.DictionaryValue["number"] = new TreeNode(3L);
			Assert.False(dictionary.Equals(same));

			var lines = dictionary.ToDebug();
			Assert.Equal(ViewMode.Opening, lines[0].ViewMode);
			Assert.Equal(ViewMode.Closing, lines[lines.Count - 1].ViewMode);
			var stream = new MemoryStream();
			foreach (var line in lines) line.Write(stream, new byte[4096]);
			string written = Encoding.UTF8.GetString(stream.ToArray());
			// Keys are indented by 4 spaces and list items inside them by 12; a list is written as
			// an opening and a closing bracketed line, and scalars as name = value.
			Assert.Equal("[(Dictionary)]\n    [\"list\"]\n            0 = 1\n            1 = два\n    [/\"list\"]\n" +
				"    \"flag\" = True\n    \"number\" = 2.5\n    \"none\" = Null\n[/(Dictionary)]\n", written);
		}

		[Fact]
		public void IOHelperWriters() {
			var stream = new MemoryStream();
			// A buffer smaller than the text makes WriteText go through it in pieces.
			var buffer = new byte[30];
			// A 5-byte buffer is smaller than one pass over the Cyrillic text, so the UTF-8 bytes
			// are written in several chunks.
			IOHelper.WriteText("Привет, мир", stream, new byte[5], true);
			IOHelper.WriteText(null, stream, buffer, false);
			IOHelper.WriteUInt32(0, stream, buffer);
			IOHelper.WriteNewLine(stream, buffer);
			IOHelper.WriteUInt32(uint.MaxValue, stream, buffer);
			IOHelper.WriteNewLine(stream, buffer);
			IOHelper.WriteDate(951782400123456L, stream, buffer);
			// The date is written as day.month.year hours:minutes:seconds with six fractional
			// digits taken from the microseconds.
			Assert.Equal("Привет, мир\n0\n4294967295\n29.02.2000 00:00:00.123456", Encoding.UTF8.GetString(stream.ToArray()));
		}

		[Fact]
		public void ElmenexTimeFollowsTheWallClock() {
			var time = new ElmenexTime.ElmenexTime();
			// Ticks are 100 ns, so dividing by 10 gives microseconds since 1970 on the local
			// clock; the check allows 0.2 s either way.
			long expected = (DateTime.Now.Ticks - new DateTime(1970, 1, 1).Ticks) / 10;
			Assert.InRange(time.GetTimeInMicroseconds() - expected, -200000, 200000);
			Assert.InRange(time.GetTimeInMillisecond() - expected / 1000, -200, 200);
			time.SetTime(1000, ElmenexTime.ElmenexTime.UnitOfTime.Second);
			// The range up to 1001 allows a second to pass between SetTime and GetTime.
			Assert.InRange(time.GetTime(), 1000, 1001);
			var stream = new MemoryStream();
			time.SetTime(new DateTime(2026, 12, 13, 10, 0, 0));
			IOHelper.WriteDate(time.GetTimeInMicroseconds(), stream, new byte[32]);
			// The comparison stops before the last seconds digit, so the time that passes after
			// SetTime cannot break it.
			Assert.StartsWith("13.12.2026 10:00:0", Encoding.ASCII.GetString(stream.ToArray()));
		}

		[Fact]
		public void TypeExtensionsCollections() {
			// Non-generic collections count too, not just generic ones.
			Assert.True(typeof(Hashtable).IsDictionary());
			Assert.False(typeof(object).IsDictionary());
			Assert.True(typeof(ArrayList).IsList());
			Assert.False(typeof(object).IsList());
			Assert.True(typeof(Dictionary<string, int>).IsDictionary());
		}

		[Fact]
		public void TypeNamesOfANestedTypeOfAGeneric() {
			// List<int>.Enumerator is generic, but its name has no arity suffix.
			Assert.Equal("Enumerator<Int32>", typeof(List<int>.Enumerator).ClearName());
			// TypeToString uses the C# keyword int, while ClearName keeps the runtime name Int32.
			Assert.Equal("Enumerator<int>", typeof(List<int>.Enumerator).TypeToString());
		}

		[Fact]
		public void ConnectionInfoAndAddressDiscovery() {
			var info = ConnectionInfo.ParseSocketInfo("127.0.0.1:8080");
			Assert.Equal("127.0.0.1", info.Host);
			Assert.Equal(8080, info.Port);
			// A non-numeric port and a missing port both throw.
			Assert.ThrowsAny<Exception>(() => ConnectionInfo.ParseSocketInfo("localhost:port"));
			Assert.ThrowsAny<Exception>(() => ConnectionInfo.ParseSocketInfo("localhost"));

			// An IPv4 literal resolves to itself and then to its IPv4-mapped IPv6 form, in that
			// order.
			Assert.Equal(new[] { IPAddress.Parse("127.0.0.1"), IPAddress.Parse("::ffff:127.0.0.1") },
				AddressDiscoveryService.Discover("127.0.0.1"));
			Assert.Contains(AddressDiscoveryService.Discover("localhost"), IPAddress.IsLoopback);

			// A host the default adapter cannot resolve still goes to the adapters after it.
			var adapter = new FixedAdapter();
			AddressDiscoveryService.Register(adapter);
			try {
				// Names under .invalid never resolve, so the only address found is the one the
				// adapter adds.
				Assert.Equal(new[] { FixedAdapter.Address }, AddressDiscoveryService.Discover("no-such-host.invalid"));
			} finally {
				// Unregistered in finally, so the static service does not keep the adapter for
				// other tests.
				AddressDiscoveryService.UnRegister(adapter);
			}
		}

		class FixedAdapter : AddressDiscoveryService.IAdapter
		{
			public static readonly IPAddress Address = IPAddress.Parse("10.1.2.3");
			/// <summary>
			/// The host overload always adds Address; the IP overload adds nothing.
			/// </summary>
			public void Discover(string host, ref List<IPAddress> result) { result.Add(Address); }
			public void Discover(IPAddress ipAddress, ref List<IPAddress> result) { }
		}
	}
}
