using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using PrideRen.EventModel;
using PrideRen.StreamSerialization.TreeNodeContainer;
using PrideRen.Threading;
using Xunit;

// The parts keep process-wide state (Logs, GlobalEvents, the dispatcher, the module registry),
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrideRen.Tests
{
	/// <summary>
	/// The process's one thread dispatcher, made on a thread of its own that stays the main thread
	/// for every test. Touch it before anything else creates the dispatcher.
	/// </summary>
	static class TestHost
	{
		static readonly BlockingCollection<Action> mainQueue = new BlockingCollection<Action>();

		static TestHost() {
			// The thread takes the queue from a local: reading the static field would wait for
			// this constructor.
			BlockingCollection<Action> queue = mainQueue;
			Thread main = new Thread(() => {
				ThreadDispatcher.Init();
				foreach (Action action in queue.GetConsumingEnumerable())
					action();
			});
			main.IsBackground = true;
			main.Start();
		}

		/// <summary>Runs the action on the main thread and waits for it, rethrowing its exception.</summary>
		public static void OnMain(Action action) {
			Exception error = null;
			using (ManualResetEventSlim done = new ManualResetEventSlim()) {
				mainQueue.Add(() => {
					try { action(); } catch (Exception e) { error = e; }
					done.Set();
				});
				done.Wait();
			}
			if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
		}

		/// <summary>A new event aggregator in GlobalEvents.</summary>
		public static void FreshEvents() {
			OnMain(() => { });
			GlobalEvents.Dispose();
			GlobalEvents.InternalInit(new EventAggregator());
		}

		/// <summary>Runs the dispatcher's Update on the main thread until the condition holds.</summary>
		public static bool Pump(Func<bool> condition, int timeoutMs = 5000) {
			DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
			while (!condition()) {
				if (DateTime.Now > end) return false;
				OnMain(() => BaseThreadDispatcher.Current.Update(0.01f));
				Thread.Sleep(5);
			}
			return true;
		}
	}

	/// <summary>TreeNode dictionaries and lists for the tests.</summary>
	static class Trees
	{
		public static TreeNode Dict(params (string key, TreeNode value)[] pairs) {
			var dictionary = new Dictionary<string, TreeNode>();
			foreach (var pair in pairs) dictionary.Add(pair.key, pair.value);
			TreeNode node = new TreeNode();
			node.SetValue(dictionary);
			return node;
		}

		public static TreeNode List(params TreeNode[] items) {
			TreeNode node = new TreeNode();
			node.SetValue(new List<TreeNode>(items));
			return node;
		}
	}
}
