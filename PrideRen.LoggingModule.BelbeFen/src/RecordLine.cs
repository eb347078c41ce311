/*
 * Holds one mutable log record slot. Each Insert overload sets title, time, level and number,
 * stores at most one kind of payload and nulls the others along with stackTrace. Clear empties the
 * slot.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Unity.IL2CPP.CompilerServices;

namespace PrideRen.LoggingModule.BelbeFen
{
	[Il2CppSetOption(Option.NullChecks, false)]
	[Il2CppSetOption(Option.ArrayBoundsChecks, false)]
	public class RecordLine
	{
		public string title;
		public string debugData;
		public byte[] debugAscii;
		public List<DebugLine> debugLines;
		public long time;
		public LoggerLevel.Level level;
		public int number;
		public StackTrace stackTrace;
		public RecordLine()
		{
		}
		/// <summary>
		/// Nulling the unused payloads matters because the writer emits every non-null payload in
		/// turn, so a reused slot would otherwise carry stale data.
		/// </summary>
		public void Insert(string title, string debugData, LoggerLevel.Level level, int number, long time)
		{
			this.debugLines = null;
			this.title = title;
			this.debugAscii = null;
			this.debugData = debugData;
			this.time = time;
			this.level = level;
			this.number = number;
			this.stackTrace = null;
		}
		public void Insert(string title, List<DebugLine> debugLines, LoggerLevel.Level level, int number, long time)
		{
			this.title = title;
			this.debugLines = debugLines;
			this.debugAscii = null;
			this.debugData = null;
			this.time = time;
			this.level = level;
			this.number = number;
			this.stackTrace = null;
		}
		public void Insert(string title, byte[] debugASCII, LoggerLevel.Level level, int number, long time)
		{
			this.title = title;
			this.debugAscii = debugASCII;
			this.debugLines = null;
			this.debugData = null;
			this.time = time;
			this.level = level;
			this.number = number;
			this.stackTrace = null;
		}
		public void Insert(string title, LoggerLevel.Level level, int number, long time)
		{
			this.title = title;
			this.debugLines = null;
			this.debugAscii = null;
			this.debugData = null;
			this.time = time;
			this.level = level;
			this.number = number;
			this.stackTrace = null;
		}
		/// <summary>
		/// Number 0 marks the slot empty, and LoggerWriter.AddEntries copies only records with a
		/// number above 0. Title, time and level are left as they are.
		/// </summary>
		public virtual void Clear()
		{
			this.debugLines = null;
			this.debugAscii = null;
			this.debugData = null;
			this.number = 0;
			this.stackTrace = null;
		}
	}
}
