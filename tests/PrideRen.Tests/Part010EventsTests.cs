/*
 * Checks the Unity EventSystem module and its EventsSystemHost over frames run on TestHost's main
 * thread. Start sets the screen size, hooks engine exceptions, and registers a new EventSystem on
 * the main thread after disposing GlobalEvents. Stop quits the loop, unhooks the log, and disposes
 * all modules and GlobalEvents again. Each test wraps its checks in try/finally so Stop runs even
 * when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PrideRen.BasicEvents;
using PrideRen.EventModel;
using PrideRen.Threading;
using PrideRen.Unity.Events;
using UnityEngine;
using Xunit;

namespace PrideRen.Tests
{
	/// <summary>
	/// 010: the Unity EventSystem module and its EventsSystemHost, run by the UnityEngine
	/// stand-in's frames on TestHost's main thread.
	/// </summary>
	public class Part010EventsTests
	{
		readonly List<string> engineErrors = new List<string>();

		void OnEngineLog(string condition, string stackTrace, LogType type) {
			// Only exception messages are kept, without stack traces.
			if (type == LogType.Exception) engineErrors.Add(condition);
		}

		/// <summary>Registers the module on the main thread, as UnityHost does.</summary>
		EventSystem Start(int width, int height) {
			Screen.width = width;
			Screen.height = height;
			Application.logMessageReceived += OnEngineLog;
			EventSystem events = new EventSystem();
			TestHost.OnMain(() => {
				GlobalEvents.Dispose();
				Assert.True(ElmenexModule.Register(events));
			});
			return events;
		}

		void Stop() {
			TestHost.OnMain(PlayerLoop.Quit);
			Application.logMessageReceived -= OnEngineLog;
			ElmenexModule.DisposeAll();
			GlobalEvents.Dispose();
		}

		static void Frames(int count) {
			TestHost.OnMain(() => {
				for (int i = 0; i < count; i++) PlayerLoop.RunFrame(0.02f);
			});
		}

		[Fact]
		public void HostPublishesMainUpdateEachFrame() {
			Start(0, 0);
			try {
				int updates = 0;
				// MainUpdate is expected once per frame: three frames, three calls.
				GlobalEvents.GetEvent<MainUpdate>().Subscribe(() => updates++, ThreadOption.PublisherThread, true);
				Frames(3);
				Assert.Equal(3, updates);
				Assert.Empty(engineErrors);
			} finally {
				Stop();
			}
		}

		[Fact]
		public void WorkPostedFromAnotherThreadRunsInTheHostsUpdate() {
			Start(0, 0);
			try {
				int mainThread = 0, ranOn = 0;
				TestHost.OnMain(() => mainThread = Thread.CurrentThread.ManagedThreadId);
				Thread worker = new Thread(() => BaseThreadDispatcher.Current.InvokeOnMainThread(() => ranOn = Thread.CurrentThread.ManagedThreadId));
				worker.Start();
				worker.Join();
				// After Join the work has still not run, so it was queued rather than run on the
				// worker.
				Assert.Equal(0, ranOn);
				Frames(1);
				Assert.Equal(mainThread, ranOn);
			} finally {
				Stop();
			}
		}

		[Fact]
		public void ResizeIsPublishedOnTheFirstFrameAndOnEachSizeChange() {
			Start(800, 600);
			int resizes = 0;
			Action onResize = () => resizes++;
			ScreenResizeEvent.GlobalSubscribe(onResize);
			try {
				Frames(2);
				// Two frames at 800 by 600 give one resize, published on the first frame; changing
				// the height to 700 gives one more over the next two frames.
				Assert.Equal(1, resizes);
				Screen.height = 700;
				Frames(2);
				Assert.Equal(2, resizes);
			} finally {
				ScreenResizeEvent.GlobalUnsubscribe(onResize);
				Stop();
			}
		}

		[Fact]
		public void QuittingPublishesTheQuitEvent() {
			Start(0, 0);
			List<UnityApplictionEventType> published = new List<UnityApplictionEventType>();
			Action<UnityApplictionEventArgs> onQuit = args => published.Add(args.type);
			UnityApplictionEvent.GlobalSubscribe(onQuit, UnityApplictionEventType.ApplicationQuit);
			try {
				Frames(1);
				Assert.Empty(published);
				TestHost.OnMain(PlayerLoop.Quit);
				// Quit publishes ApplicationQuit before it returns, while the ordinary frame
				// published nothing.
				Assert.Equal(new[] { UnityApplictionEventType.ApplicationQuit }, published);
			} finally {
				UnityApplictionEvent.GlobalUnsubscribe(onQuit);
				Stop();
			}
		}

		[Fact]
		public void HostStartThrowsWhenInitRanOnAnotherThread() {
			Application.logMessageReceived += OnEngineLog;
			try {
				TestHost.OnMain(GlobalEvents.Dispose);
				bool started = false;
				// Init on another thread still returns true; the fault appears on the first frame
				// as one engine exception mentioning the wrong thread.
				Thread other = new Thread(() => started = new EventSystem().Init());
				other.Start();
				other.Join();
				Assert.True(started);
				Frames(1);
				Assert.Single(engineErrors);
				Assert.Contains("called in wrong thread", engineErrors[0]);
			} finally {
				Stop();
			}
		}

		[Fact]
		public void SecondInitIsRefused() {
			EventSystem events = Start(0, 0);
			try {
				// The host is kept to check that the refused calls below leave it in place.
				EventsSystemHost host = events.Host;
				TestHost.OnMain(() => {
					// The host alone refuses, before GlobalEvents is touched.
					GlobalEvents.Dispose();
					Assert.False(events.Init());
					Assert.False(GlobalEvents.IsInitiated);
					// Another module finds GlobalEvents taken and makes no host.
					GlobalEvents.InternalInit(new EventAggregator());
					EventSystem other = new EventSystem();
					Assert.False(other.Init());
					Assert.Null(other.Host);
				});
				Assert.Same(host, events.Host);
			} finally {
				Stop();
			}
		}
	}
}
