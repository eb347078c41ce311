/*
 * Declares a reader over a log FileStream that parses lines from an offset into a reused
 * ReaderRecordLine, passing each to a callback, plus a record-line rewrite hook.
 */
using System;
using System.IO;

namespace PrideRen.LoggingModule.BelbeFen
{
	public interface IEntryReader
	{
		EntryReaderFilter Filter
		{
			get;
			set;
		}
		FileStream LogStream
		{
			get;
		}
		bool Read(int offset, ReaderRecordLine line, Func<ReaderRecordLine, int, string, bool> onLineParsed, IRecordLineTransformer recordLineTransformer);
		void Close();
		int Count();
	}

	public interface IRecordLineTransformer
	{
		void TransformRecordLine(RecordLine recordLine);
	}
}
