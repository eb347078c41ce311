using System;

namespace PrideRen.Threading
{
	/// <summary>
	/// Threading infrastructure.
	/// </summary>
	public abstract class BaseThreadDispatcher : IDisposable
	{
		public static BaseThreadDispatcher Current { get; protected set; }

		/// <summary>
		/// The debug level of ThreadDispatcher.
		/// </summary>
		public abstract DebugLevel DebugLevel { get; set; }

		/// <summary>
		/// Task execution duration threshold for warning the task to be significant.
		/// <see cref="ThreadDispatcher.DebugLevel"/>.
		/// </summary>
		public abstract TimeSpan TaskExecutionThreshold { get; set; }

		/// <summary>
		/// The is current thread main.
		/// </summary>
		public abstract bool IsCurrentThreadMain { get; }

		/// <summary>
		/// Invokes the action on main thread.
		/// </summary>
		/// <param name="action">Action.</param>
		public abstract void InvokeOnMainThread(Action action);

		/// <summary>
		/// Posts the task to the background.
		/// </summary>
		/// <param name="action">Action.</param>
		public abstract void PostBackgroundTask(Action action);

		/// <summary>
		/// Posts the task to the task thread.
		/// </summary>
		/// <param name="action">Action.</param>
		public abstract void PostTask(Action action);

		/// <summary>
		/// Posts the delayed task.
		/// </summary>
		/// <param name="action">Action.</param>
		/// <param name="delay">Delay.</param>
		public abstract void PostTask(Action action, TimeSpan delay);

		/// <summary>
		/// Update dispatcher, usually called in main loop.
		/// </summary>
		/// <param name="deltaTime">Delta time beetween frames</param>
		public abstract void Update(float deltaTime);

		/// <summary>
		/// Dispose dispatcher and controlled threads immediately.
		/// </summary>
		public abstract void Dispose();
	}
}
