/*
 * Exercises the file logger end to end. Each test registers an ElmenexLogger on its own temporary
 * folder through Start or Run and logs through the static Logs calls. It waits on GetCountEntries
 * until the background writer has caught up, then reads entries back with Parse, whose result
 * arrives by callback and is pumped on the main dispatcher. Dispose calls Stop before deleting the
 * folder, and tests that restart a logger call Stop between runs, so the writer and reader threads
 * are seen to have ended before files are touched again. Rotation, filtering, export, buffer
 * overflow and shutdown are each checked against the files left in that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using PrideRen.LoggingModule;
using PrideRen.LoggingModule.BelbeFen;
using Xunit;

namespace PrideRen.Tests
{
	public class Part003LoggerTests : IDisposable
	{
		/// <summary>
		/// A new folder name for every test instance, so each test gets its own app.log, rotated
		/// copies and index files.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), "p003-" + Guid.NewGuid().ToString("N"));

		string LogPath { get { return Path.Combine(dir, "app.log"); } }

		public Part003LoggerTests() {
			Directory.CreateDirectory(dir);
		}

		public void Dispose() {
			// Stop runs before the delete so the writer and reader threads are seen stopped before
			// the folder and its files are removed.
			Stop();
			Directory.Delete(dir, true);
		}

		/// <summary>Registers a logger the way ConsoleHost does; the dispatcher exists first.</summary>
		ElmenexLogger Start(int depth, int entryCountInThread = 300, bool isBlockMode = true) {
			// The empty action is queued only so that the main-thread dispatcher exists before the
			// logger is constructed and registered.
			TestHost.OnMain(() => { });
			ElmenexLogger log = new ElmenexLogger(LogPath, depth, entryCountInThread, isBlockMode: isBlockMode);
			// Registration is asserted here so a refused logger fails the test at setup rather
			// than later as an empty log.
			Assert.True(ElmenexModule.Register(log));
			return log;
		}

		/// <summary>Starts a logger and waits until the one INFO entry it is given is written.</summary>
		ElmenexLogger Run(int depth, string text) {
			ElmenexLogger log = Start(depth);
			Logs.Add(text, LoggerLevel.INFO);
			WaitCount(log, 1);
			return log;
		}

		/// <summary>Disposes the logger and waits for its writer and reader threads to end.</summary>
		static void Stop() {
			ElmenexModule.DisposeAll();
			Logs.Dispose();
			// Both flags are static, so this checks the one process-wide writer and reader rather
			// than anything tied to this logger, and gives them five seconds to stop.
			Assert.True(SpinWait.SpinUntil(() => !LoggerWriter.IsStarted && !LoggerReader.IsStarted, 5000));
		}

		static void WaitCount(ElmenexLogger log, int count, string filePath = null) {
			// Waits for at least count entries, not exactly count, polling for up to five seconds;
			// the failure message shows the last count seen, and a null filePath means the current
			// log.
			Assert.True(SpinWait.SpinUntil(() => log.GetCountEntries(filePath) >= count, 5000), "entries: " + log.GetCountEntries(filePath));
		}

		/// <summary>
		/// Pre-fills count empty ReaderRecordLine objects for the logger to fill, starts a parse
		/// from offset and pumps the dispatcher until the result arrives. Only the filled prefix,
		/// result.count long, is returned, so offset 8 and count 5 over ten entries gives two
		/// lines.
		/// </summary>
		static List<ReaderRecordLine> Parse(ElmenexLogger log, int count, int offset = 0, string filePath = null, Func<ReaderRecordLine, int, string, bool> onLine = null) {
			List<ReaderRecordLine> lines = new List<ReaderRecordLine>();
			for (int i = 0; i < count; i++)
				lines.Add(new ReaderRecordLine());
			ResultParse result = null;
			// Parse only starts the work; result is set later by the callback, which is why the
			// next line pumps until it is non-null.
			Assert.True(log.Parse(r => result = r, onLine, lines, count, filePath, offset));
			Assert.True(TestHost.Pump(() => result != null));
			Assert.Equal(offset, result.offset);
			return result.lines.GetRange(0, result.count);
		}

		static List<string> Titles(List<ReaderRecordLine> lines) {
			return lines.Select(l => l.title).ToList();
		}

		/// <summary>
		/// Turns on every level listed in LoggerLevel.ValueLevels, so filter tests start from a
		/// filter that hides nothing by level and change only the field under test.
		/// </summary>
		static EntryReaderFilter AllLevels() {
			EntryReaderFilter filter = new EntryReaderFilter();
			foreach (uint value in LoggerLevel.ValueLevels.Keys)
				filter.levels[value] = true;
			return filter;
		}

		/// <summary>
		/// Nests one level deep; the first test expects it rendered as a bracketed block with
		/// four-space indents and the keyed line as key = value.
		/// </summary>
		class Obj : IDebug
		{
			public List<DebugLine> ToDebug(int depth = 0) {
				return new List<DebugLine> {
					new DebugLine("Obj", depth, ViewMode.Opening),
					new DebugLine("key", "value", depth + 1),
					new DebugLine("plain value", depth + 1),
					new DebugLine("Obj", depth, ViewMode.Closing)
				};
			}
		}

		[Fact]
		public void WritesEntriesFromTwoThreadsAndReadsThemBack() {
			ElmenexLogger log = Start(1);
			// Microseconds since 1970 in local time: ticks are 100 ns, so dividing by 10 gives the
			// unit of the entry time, and the check below allows 60,000,000 microseconds, or 60
			// seconds, either way.
			long now = (DateTime.Now.Ticks - new DateTime(1970, 1, 1).Ticks) / 10;
			// Non-ASCII text: the index holds byte lengths, the reader must split at bytes.
			Logs.Add("Привет мир", "данные строки   ", LoggerLevel.INFO);
			Logs.HexDump("dump", LoggerLevel.DEBUG, Encoding.ASCII.GetBytes("Hi!"));
			Logs.Add("obj", new Obj(), LoggerLevel.WARNING);
			try {
				throw new InvalidOperationException("boom");
			} catch (Exception e) {
				Logs.Add(e);
			}
			Thread worker = new Thread(() => {
				Logs.Add("from worker", LoggerLevel.SYSTEM);
				Logs.Add("from worker again", LoggerLevel.SYSTEM);
			});
			worker.Start();
			worker.Join();

			// Six entries in all: four from this thread and two from the worker, which was joined
			// first so all six were handed to Logs before waiting.
			WaitCount(log, 6);
			Assert.Equal(6, log.GetCountEntries());
			List<ReaderRecordLine> lines = Parse(log, 10);
			Assert.Equal(6, lines.Count);
			Dictionary<string, ReaderRecordLine> byTitle = lines.ToDictionary(l => l.title);
			int me = Thread.CurrentThread.ManagedThreadId;

			// Titles come back with the line end kept, so every lookup key ends in a newline; the
			// trailing spaces of the debug text are expected gone.
			ReaderRecordLine text = byTitle["Привет мир\n"];
			Assert.Equal("данные строки", text.debugData);
			Assert.Same(LoggerLevel.INFO, text.level);
			Assert.Equal(me, text.ThreadId);
			// Numbers count per thread: this thread's entries run 1 to 4, while the worker's start
			// again at 1 as checked further down.
			Assert.Equal(1, text.number);
			Assert.InRange(text.time, now - 60000000L, now + 60000000L);

			ReaderRecordLine dump = byTitle["dump\n"];
			// The dump row starts at offset 0000 with the three bytes of "Hi!" and ends with their
			// text form.
			Assert.StartsWith("0000: 48 69 21 ", dump.debugData);
			Assert.EndsWith(" Hi!", dump.debugData);
			Assert.Same(LoggerLevel.DEBUG, dump.level);
			Assert.Equal(2, dump.number);

			ReaderRecordLine obj = byTitle["obj\n"];
			Assert.Equal("[Obj]\n    key = value\n    plain value\n[/Obj]", obj.debugData);
			Assert.Same(LoggerLevel.WARNING, obj.level);
			Assert.Equal(3, obj.number);

			ReaderRecordLine error = byTitle["boom\n"];
			// Logging an exception with no level stores it as ERROR, with the exception message as
			// title.
			Assert.Same(LoggerLevel.ERROR, error.level);
			Assert.Equal(4, error.number);
			// The exception's own trace, then the trace of the Logs call, one frame a line.
			Assert.Contains("WritesEntriesFromTwoThreadsAndReadsThemBack", error.debugData.Substring(0, error.debugData.IndexOf("----------\n")));
			Assert.Contains("----------\nPrideRen.Tests.Part003LoggerTests:WritesEntriesFromTwoThreadsAndReadsThemBack() (", error.debugData);

			ReaderRecordLine first = byTitle["from worker\n"], second = byTitle["from worker again\n"];
			Assert.Equal(worker.ManagedThreadId, first.ThreadId);
			Assert.Equal(worker.ManagedThreadId, second.ThreadId);
			Assert.Equal(new[] { 1, 2 }, new[] { first.number, second.number });
			Assert.Same(LoggerLevel.SYSTEM, first.level);
			Assert.Null(first.debugData);
			// A plain Add with no debug argument stores no debug data at all, not an empty string.
			Assert.True(first.time <= second.time);
		}

		[Fact]
		public void ParsePagesFromAnOffsetAndStopsWhenTheLineCallbackSaysSo() {
			ElmenexLogger log = Start(0);
			for (int i = 0; i < 10; i++)
				Logs.Add("e" + i, LoggerLevel.INFO);
			WaitCount(log, 10);

			// Offset 4 and count 3 return e4 to e6, so the offset counts entries from the start of
			// the log.
			Assert.Equal(new[] { "e4\n", "e5\n", "e6\n" }, Titles(Parse(log, 3, 4)));
			// The page ends with the index.
			Assert.Equal(new[] { "e8\n", "e9\n" }, Titles(Parse(log, 5, 8)));
			// An offset equal to the entry count gives an empty page rather than failing.
			Assert.Empty(Parse(log, 5, 10));

			List<string> raw = new List<string>();
			// The callback runs for index 0 and 1; returning false at index 1 stops the parse and
			// drops that line, so one title comes back while two raw texts were seen.
			List<ReaderRecordLine> lines = Parse(log, 5, 0, null, (line, index, text) => {
				raw.Add(text);
				return index < 1;
			});
			Assert.Equal(new[] { "e0\n" }, Titles(lines));
			Assert.Equal(2, raw.Count);
			Assert.StartsWith("[", raw[0]);
			// The raw text is the whole stored line: a bracketed header, the quoted level name,
			// then the title.
			Assert.EndsWith(" : 1] [\"INFO\"]: e0\n", raw[0]);
		}

		[Fact]
		public void RotationShiftsOldLogsWithTheirIndexAndDepthZeroStartsAfresh() {
			// Three runs at depth 2: each new start shifts app.log to app.log.1 and app.log.1 to
			// app.log.2, moving each index file along with its log.
			ElmenexLogger log = Run(2, "first run");
			Stop();
			log = Run(2, "second run");
			Stop();

			log = Run(2, "third run");
			Assert.Equal(LogPath + ".1", log.GetFilePath(1));
			// A depth past the copies kept resolves to the oldest one, so 5 maps to app.log.2
			// here.
			Assert.Equal(LogPath + ".2", log.GetFilePath(5));
			Assert.True(File.Exists(LogPath + ".2.index"));
			Assert.Equal(new[] { "third run\n" }, Titles(Parse(log, 5)));
			Assert.Equal(new[] { "second run\n" }, Titles(Parse(log, 5, 0, log.GetFilePath(1))));
			Assert.Equal(new[] { "first run\n" }, Titles(Parse(log, 5, 0, log.GetFilePath(2))));
			Stop();

			// Depth 0 keeps no copy: the old log is dropped and logging goes on.
			log = Run(0, "depth zero");
			Assert.Equal(new[] { "depth zero\n" }, Titles(Parse(log, 5)));
			// The writer is running after the depth-zero restart, so dropping the old log did not
			// stop logging.
			Assert.True(LoggerWriter.IsStarted);
			Stop();

			// A writer built on a log that is still there waits for it to go; Dispose ends the
			// wait and leaves the log as it was.
			byte[] kept = File.ReadAllBytes(LogPath);
			// Built directly on the app.log left by the last run; its private writingThread is
			// read by reflection so the test can join it after Dispose.
			LoggerWriter writer = new LoggerWriter(LogPath, 16, 4);
			Thread thread = (Thread)typeof(LoggerWriter).GetField("writingThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(writer);
			writer.Dispose();
			Assert.True(thread.Join(5000));
			// Byte equality shows the waiting writer neither truncated nor rotated the file.
			Assert.Equal(kept, File.ReadAllBytes(LogPath));
		}

		[Fact]
		public void ALoggerRefusedItsFolderLeavesNothingBehindForTheNext() {
			// A folder that does not exist makes the constructor throw at once, with a message
			// starting with the checked text.
			Exception refused = Assert.Throws<Exception>(() => new ElmenexLogger(Path.Combine(dir, "missing", "app.log"), 1));
			Assert.StartsWith("Directory access write deny!", refused.Message);
			// The file system refuses the index name and then the crash file's: the writer stops
			// without taking the process down and gives up its instance.
			new ElmenexLogger(Path.Combine(dir, new string('a', 250)), 1);
			// The failed writer must clear the static instance within five seconds, before the
			// next logger is started.
			Assert.True(SpinWait.SpinUntil(() => LoggerWriter.GetInstance == null, 5000));
			// A normal logger in the same folder then writes and reads back as usual.
			ElmenexLogger log = Run(1, "after the refused one");
			Assert.Equal(new[] { "after the refused one\n" }, Titles(Parse(log, 5)));
		}

		[Fact]
		public void FiltersByLevelsTextWholeWordAndRegexThenTheFilterIsRemoved() {
			ElmenexLogger log = Start(0);
			Logs.Add("Alpha one", LoggerLevel.INFO);
			Logs.Add("alpha two", LoggerLevel.WARNING);
			Logs.Add("alphabet soup", LoggerLevel.INFO);
			Logs.Add("Gamma 42", LoggerLevel.DEBUG);
			Logs.Add("beta", LoggerLevel.SYSTEM);
			WaitCount(log, 5);

			EntryReaderFilter levels = AllLevels();
			// Only INFO is turned off, leaving three of the five entries.
			levels.levels[LoggerLevel.INFO.Value] = false;
			Assert.True(log.SetEntryReaderFilter(levels));
			// The getter returns the very object passed in, not a copy.
			Assert.Same(levels, log.GetEntryReaderFilter());
			// Once a filter is set, GetCountEntries counts only matching entries.
			Assert.Equal(3, log.GetCountEntries());
			Assert.Equal(new[] { "alpha two\n", "Gamma 42\n", "beta\n" }, Titles(Parse(log, 5)));

			EntryReaderFilter text = AllLevels();
			// Without caseSensitivity the text match ignores case, so "alpha" matches Alpha one,
			// alpha two and alphabet soup.
			text.text = "alpha";
			log.SetEntryReaderFilter(text);
			Assert.Equal(3, log.GetCountEntries());
			text = AllLevels();
			text.text = "alpha";
			// With caseSensitivity set, Alpha one drops out and the two lowercase titles remain.
			text.caseSensitivity = true;
			log.SetEntryReaderFilter(text);
			Assert.Equal(new[] { "alpha two\n", "alphabet soup\n" }, Titles(Parse(log, 5)));

			EntryReaderFilter wholeWord = AllLevels();
			// The whole-word pattern wins over text: "soup" is ignored, \b keeps alphabet out, and
			// IgnoreCase lets Alpha in.
			wholeWord.wholeWord = new Regex(@"\balpha\b", RegexOptions.IgnoreCase);
			wholeWord.text = "soup";
			log.SetEntryReaderFilter(wholeWord);
			Assert.Equal(new[] { "Alpha one\n", "alpha two\n" }, Titles(Parse(log, 5)));

			// The regular expression wins over whole word and text.
			EntryReaderFilter regex = AllLevels();
			regex.regex = new Regex(@"Gamma \d+");
			regex.wholeWord = wholeWord.wholeWord;
			regex.text = "beta";
			log.SetEntryReaderFilter(regex);
			Assert.Equal(new[] { "Gamma 42\n" }, Titles(Parse(log, 5)));

			// A null filter removes filtering, so the count and a parse go back to all five.
			log.SetEntryReaderFilter(null);
			Assert.Null(log.GetEntryReaderFilter());
			Assert.Equal(5, log.GetCountEntries());
			Assert.Equal(5, Parse(log, 10).Count);
		}

		[Fact]
		public void ReadExportsEveryFileZippedOrOneByOne() {
			// Two runs at depth 2 leave app.log and app.log.1; app.log.2 has not been created yet.
			ElmenexLogger log = Run(2, "old run");
			Stop();
			log = Run(2, "new run");
			byte[] current = File.ReadAllBytes(LogPath), previous = File.ReadAllBytes(LogPath + ".1");

			List<ResultRead> results = new List<ResultRead>();
			// With default arguments Read gives one zipped result that holds each existing log
			// file byte for byte.
			Assert.True(log.Read(r => results.Add(r)));
			Assert.True(TestHost.Pump(() => results.Count == 1));
			Assert.True(results[0].zipped);
			using (ZipArchive zip = new ZipArchive(new MemoryStream(results[0].bytes))) {
				// One entry per existing file, text only: app.log.2 does not exist yet.
				Assert.Equal(new[] { "app.log", "app.log.1" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n).ToArray());
				foreach (ZipArchiveEntry entry in zip.Entries)
					using (MemoryStream copy = new MemoryStream()) {
						entry.Open().CopyTo(copy);
						Assert.Equal(entry.FullName == "app.log" ? current : previous, copy.ToArray());
					}
			}

			results.Clear();
			// With -1 and false it gives one unzipped result per depth, 0 to 2, with null bytes
			// for the file that does not exist.
			Assert.True(log.Read(r => results.Add(r), -1, false));
			Assert.True(TestHost.Pump(() => results.Count == 3));
			Assert.Equal(new[] { 0, 1, 2 }, results.Select(r => r.depth).ToArray());
			Assert.All(results, r => Assert.False(r.zipped));
			Assert.Equal(current, results[0].bytes);
			Assert.Equal(previous, results[1].bytes);
			Assert.Null(results[2].bytes);

			// A filter set on this thread while the reader thread exports the same file: the
			// export and the filter index stay whole.
			for (int i = 0; i < 3000; i++)
				Logs.Add("e" + i, LoggerLevel.INFO);
			// 3001 entries: the one from the new run plus the 3000 just logged.
			WaitCount(log, 3001);
			current = File.ReadAllBytes(LogPath);
			EntryReaderFilter filter = AllLevels();
			filter.text = "e1";
			for (int round = 0; round < 3; round++) {
				results.Clear();
				// The export is started and the filter set right after it on this thread, so both
				// work on the same file at once; three rounds repeat that overlap.
				Assert.True(log.Read(r => results.Add(r), 0));
				log.SetEntryReaderFilter(filter);
				Assert.True(TestHost.Pump(() => results.Count == 1));
				// Titles containing e1 among e0 to e2999 are e1, e10 to e19, e100 to e199 and
				// e1000 to e1999, so 1 + 10 + 100 + 1000 = 1111.
				Assert.Equal(1111, log.GetCountEntries());
				using (ZipArchive zip = new ZipArchive(new MemoryStream(results[0].bytes)))
				using (MemoryStream copy = new MemoryStream()) {
					zip.Entries[0].Open().CopyTo(copy);
					Assert.Equal(current, copy.ToArray());
				}
			}
		}

		[Fact]
		public void NonBlockModeDropsEntriesOfAFullBufferAndLogsTheLossCount() {
			// An entryCountInThread of 8 with block mode off, so a burst of 2000 from one thread
			// overflows the buffer.
			ElmenexLogger log = Start(0, 8, false);
			const int burst = 2000;
			for (int i = 0; i < burst; i++)
				Logs.Add("e" + i, LoggerLevel.INFO);

			// Entries logged while the writer still holds the full buffer are lost too, and counted.
			List<ReaderRecordLine> lines = null;
			int after = 0;
			// Keeps logging "after" every 100 ms until one is read back; earlier ones may be
			// dropped while the buffer is still full, and 50 tries bound the wait.
			while (lines == null || !lines.Any(l => l.title == "after\n")) {
				Assert.True(after < 50);
				Thread.Sleep(50);
				Logs.Add("after", LoggerLevel.INFO);
				after++;
				Thread.Sleep(50);
				lines = Parse(log, log.GetCountEntries());
			}

			// Each loss is reported as a FATAL entry whose title ends with the number lost after
			// the equals sign.
			List<ReaderRecordLine> losses = lines.Where(l => l.title.StartsWith("InternalLogger.Add: Buffer overflow! Loss count=")).ToList();
			Assert.NotEmpty(losses);
			Assert.All(losses, l => Assert.Same(LoggerLevel.FATAL, l.level));
			int lost = losses.Sum(l => int.Parse(l.title.Substring(l.title.IndexOf('=') + 1)));
			Assert.True(lost > 0);
			// Every logged entry is either written or counted lost: with 3 tries and 2 loss
			// reports among 1953 lines, 1951 + 52 lost = 2003 = 2000 + 3.
			Assert.Equal(burst + after, lines.Count - losses.Count + lost);
		}

		[Fact]
		public void DisposeWritesWhatWasLoggedJustBeforeThenStopLogging() {
			ElmenexLogger log = Start(0);
			// The writer is idle in its loop with no thread registered yet.
			Assert.True(SpinWait.SpinUntil(() => LoggerWriter.IsStarted, 5000));
			// The short sleep lets the writer settle into its idle loop before the one entry
			// arrives.
			Thread.Sleep(50);
			Logs.Add("last words", LoggerLevel.INFO);
			// Stop follows the Add at once; the entry must still reach the file.
			Stop();

			string text = File.ReadAllText(LogPath);
			int last = text.IndexOf("[\"INFO\"]: last words\n");
			Assert.True(last > 0, text);
			// The Stop Logging line must come after it, so the last entry was written before
			// shutdown finished.
			Assert.True(text.IndexOf("[\"SYSTEM\"]: Stop Logging.\n") > last, text);
		}
	}
}
