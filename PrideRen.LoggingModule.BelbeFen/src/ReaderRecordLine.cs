/*
 * Extends RecordLine with a thread id and setters that each fill one field group, so a reader can
 * reuse one instance per parsed line; Clear also zeroes ThreadId.
 */
using System;

namespace PrideRen.LoggingModule.BelbeFen
{
	public class ReaderRecordLine : RecordLine
	{
		public int ThreadId;
		public ReaderRecordLine()
		{
		}
		public void InsertTime(long time)
		{
			this.time = time;
		}
		public void InsertThreadBlock(int threadId, int number)
		{
			this.ThreadId = threadId;
			this.number = number;
		}
		public void InsertLevel(LoggerLevel.Level level)
		{
			this.level = level;
		}
		public void InsertTitle(string title)
		{
			this.title = title;
		}
		public void InsertDebugData(string debugData)
		{
			// A null debugData throws here.
			this.debugData = debugData.Trim();
		}
		public override void Clear()
		{
			this.ThreadId = 0;
			base.Clear();
		}
	}
}
