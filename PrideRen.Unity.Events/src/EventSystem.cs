/*
 * Initializes the event system: it sets up the global event aggregator, starts the thread
 * dispatcher, then creates a host scene object and records the calling thread on it. Failed steps
 * log and return false, except a missing dispatcher, which throws.
 */
using UnityEngine;
using System;
using System.Threading;
using PrideRen.Threading;
using PrideRen.EventModel;
using PrideRen;
using PrideRen.BasicEvents;

namespace PrideRen.Unity.Events
{
	#region public = API

	public class EventSystem : IModule, IDisposable
	{
		private System.Type _selfType = typeof(EventSystem);

		public EventSystem() {
		}

		public EventsSystemHost Host { get; private set; }
		
		#region IInitModule

		public bool Init() {
			// A non-null Host means Init already ran, so a repeat call returns false and leaves
			// global state alone.
			if (Host != null) {
				Logs.AddFormat("<{0}>.Init() Host already isn't null", LoggerLevel.ERROR, _selfType);
				return false;
			}
			
			if (!GlobalEvents.InternalInit(new EventAggregator())) {
				Logs.AddFormat("<{0}>.Init() GlobalEvents isn't initiated successfully", LoggerLevel.ERROR, _selfType);
				return false;
			}

			ThreadDispatcher.Init();
			if (BaseThreadDispatcher.Current == null) throw new System.Exception("ThreadDispatcher.Current is null");
			BaseThreadDispatcher.Current.InvokeOnMainThread(() => {});

			var hostObject = new GameObject(typeof(EventsSystemHost).Name);
			Host = hostObject.AddComponent<EventsSystemHost>();
			// The host's Start compares its own thread with this id and throws if they differ.
			Host.SetInitThread(Thread.CurrentThread.ManagedThreadId, GetType());

			return true;
		}
		#endregion

		#region IDisposable
		public void Dispose() {
		}

		#endregion

	}

	
	#endregion
}
