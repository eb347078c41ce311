/*
 * Receives titled log entries with a level and a stack trace; also disposable.
 */
using System.Diagnostics;

namespace PrideRen.LoggingModule
{
	public interface ILogger
	{
		void Add(string title, object debug, LoggerLevel.Level level, StackTrace stackTrace);
		void Dispose();
	}
}
