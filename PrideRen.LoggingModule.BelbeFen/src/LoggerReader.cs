/*
 * Reads log files that have a parallel index of fixed-size records, on one background thread.
 * Callers queue read, zip or parse tasks into a fixed pool of Task slots. The thread runs each
 * pending slot under the lock that also guards the cache of EntryReaders per file, and it hands
 * results to the main thread through BaseThreadDispatcher. An EntryReader decodes an index record,
 * seeks to the entry's bytes in the log, applies an optional filter and fills a ReaderRecordLine.
 * With a filter set, it builds a .filterIndex file holding only the matching records, so entry
 * offsets then count matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using PrideRen.Threading;
using PrideRen.DebugTools;
using Level = global::LoggerLevel.Level;
using System.Text.RegularExpressions;

namespace PrideRen.LoggingModule.BelbeFen
{
    #region Results for reading
    /// <summary>
    /// Result of a read task: the raw bytes of one log file, or a zip of several. For a zip, depth
    /// is the task's own depth, so it can be -1; bytes is null when a plain read fails.
    /// </summary>
    public class ResultRead
    {
        public volatile byte[] bytes;
        public volatile int depth;
        public volatile bool zipped;
    }
    #endregion


    #region Results for parsing
    /// <summary>
    /// Result of a parse task: the caller's own list, how many lines were filled from its start,
    /// and the entry offset they began at.
    /// </summary>
    public class ResultParse
    {
        public volatile List<ReaderRecordLine> lines;
        public volatile int count;
        public volatile int offset;
    }
    #endregion

    /// <summary>
    /// regex takes precedence over wholeWord, which takes precedence over plain text. levels maps
    /// each level value to whether it is shown, and it needs a key for every level value in the
    /// file because Read looks values up with the indexer, which throws on a missing key.
    /// </summary>
    public sealed class EntryReaderFilter
    {
        public volatile string text;
        public volatile Regex regex;
        public volatile Regex wholeWord;
        public volatile bool caseSensitivity;
        public volatile Dictionary<uint, bool> levels = new Dictionary<uint, bool>();

        public override string ToString()
        {
            return string.Format((IFormatProvider) null, "Filter: text='{0}', regex='{1}', wholeWord='{2}', caseSensitivity='{3}', levels:{4}", new object[]
                {
                    text,
                    regex,
                    wholeWord,
                    caseSensitivity,
                    levels.DumpToString(false, ':')
                });
        }
    }

    /// <summary>
    /// Gives random access to one log file by entry number, through its .index file or, while a
    /// filter is set, through the filter index built from that file.
    /// </summary>
    public sealed class EntryReader : IEntryReader
    {
        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private volatile EntryReaderFilter filter = null;

        /// <summary>
        /// A static scratch buffer shared by every EntryReader. It grows but never shrinks, and
        /// reads touch it only under the LoggerReader's lock, from its thread or the caller's.
        /// </summary>
        private static byte[] bytes = new byte[1024 * 64];

        private volatile bool isCreateFilter = false;

        private volatile FileStream logStream = null;

        private volatile FileStream indexStream = null;
        private volatile FileStream filterIndexStream = null;

        private volatile int oldLength = 0;
        private volatile int oldOffset = 0;

        private byte[] buffer = null;

        /// <summary>
        /// Opens the log and its index for reading while others may still write to them, so a file
        /// that is still being written can be read.
        /// </summary>
        public EntryReader(string fileName)
        {
            isCreateFilter = false;

            logStream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                indexStream = File.Open(fileName + ".index", FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (Exception)
            {
                // No reader is kept without its index, so the log opened above is closed.
                logStream.Close();
                throw;
            }
            // FileMode.Create truncates any filter index left from an earlier run, so it always
            // starts empty.
            filterIndexStream = File.Open(logStream.Name + ".filterIndex", FileMode.Create, FileAccess.ReadWrite);

            // Holds exactly one index record. After a match, CreateFilter copies this buffer
            // straight into the filter index.
            buffer = new byte[LoggerWriter.IndexEntrySize];
        }

        public FileStream LogStream
        {
            get
            {
                return logStream;
            }
        }

        public EntryReaderFilter Filter
        {
            get
            {
                return filter;
            }
            // Setting a filter rebuilds the filter index at once; setting null just empties it.
            set
            {
                filter = value;
                CreateFilter();
            }
        }

        /// <summary>
        /// Returns false while the filter index is being rebuilt, when offset is past the end or
        /// the stream cannot be read, when the entry is rejected, or when the callback asks to
        /// stop.
        /// </summary>
        public bool Read(int offset, ReaderRecordLine line, Func<ReaderRecordLine, int, string, bool> onLineParsed, IRecordLineTransformer recordLineTransformer)
        {
            if (isCreateFilter)
            {
                return false;
            }

            // With a filter set, offset counts matching entries, because the filter index holds
            // only their records.
            FileStream indexStream = filter != null ? filterIndexStream : this.indexStream;
            return Read(offset, line, indexStream, onLineParsed, recordLineTransformer) >= 0;
        }

        /// <summary>
        /// Returns the index record's byte offset when the entry matches, -1 when the filter
        /// rejects it, and -2 when the offset is out of range, the stream is unreadable, or the
        /// callback asks to stop. Little-endian layout of an index record: time (8 bytes), thread
        /// (4), block (4), level (4), file position (8), header length (1), title length (4), tail
        /// length (4).
        /// </summary>
        private long Read(int offset, ReaderRecordLine line, FileStream indexStream, Func<ReaderRecordLine, int, string, bool> onLineParsed, IRecordLineTransformer recordLineTransformer)
        {
            if (indexStream == null)
            {
                return -2;
            }

            if (!indexStream.CanRead)
            {
                return -2;
            }

            // Record n starts at n times IndexEntrySize. An offset whose record would end past the
            // index length is out of range.
            long begin = LoggerWriter.IndexEntrySize * offset;
            if (begin + LoggerWriter.IndexEntrySize > indexStream.Length)
            {
                return -2;
            }

            indexStream.Position = begin;
            indexStream.Read(buffer, 0, LoggerWriter.IndexEntrySize);

            int startIndex = 0;

            // Bytes are combined with shifts rather than BitConverter, so the result does not
            // depend on the machine's byte order.
            uint iLow = (((uint) (((buffer[startIndex] | (buffer[startIndex + 1] << 8)) | (buffer[startIndex + 2] << 0x10)) | (buffer[startIndex + 3] << 0x18))));
            uint iHi = (((uint) (((buffer[startIndex + 4] | (buffer[startIndex + 5] << 8)) | (buffer[startIndex + 6] << 0x10)) | (buffer[startIndex + 7] << 0x18))));
            startIndex += 8;
            long timeStamp = ((long) iHi) << 32 | iLow;

            int thread = ((buffer[startIndex] | (buffer[startIndex + 1] << 8)) | (buffer[startIndex + 2] << 0x10)) | (buffer[startIndex + 3] << 0x18);
            startIndex += 4;

            int block = ((buffer[startIndex] | (buffer[startIndex + 1] << 8)) | (buffer[startIndex + 2] << 0x10)) | (buffer[startIndex + 3] << 0x18);
            startIndex += 4;

            uint levelValue = (((uint) (((buffer[startIndex] | (buffer[startIndex + 1] << 8)) | (buffer[startIndex + 2] << 0x10)) | (buffer[startIndex + 3] << 0x18))));
            startIndex += 4;

            // The level is checked before the log is read, so an entry of a hidden level costs
            // only the index read.
            if (filter != null && !filter.levels[levelValue])
            {
                return -1;
            }

            
            iLow = (((uint) (((buffer[startIndex] | (buffer[startIndex + 1] << 8)) | (buffer[startIndex + 2] << 0x10)) | (buffer[startIndex + 3] << 0x18))));
            iHi = (((uint) (((buffer[startIndex + 4] | (buffer[startIndex + 5] << 8)) | (buffer[startIndex + 6] << 0x10)) | (buffer[startIndex + 7] << 0x18))));
            startIndex += 8;
            long filePos = ((long) iHi) << 32 | iLow;

            byte headerLength = buffer[startIndex];
            startIndex++;

            int titleLength = ((buffer[startIndex] | (buffer[startIndex + 1] << 8)) | (buffer[startIndex + 2] << 0x10)) | (buffer[startIndex + 3] << 0x18);
            startIndex += 4;

            int tailLength = ((buffer[startIndex] | (buffer[startIndex + 1] << 8)) | (buffer[startIndex + 2] << 0x10)) | (buffer[startIndex + 3] << 0x18);
            
            logStream.Position = filePos;
            int recordLength = (headerLength + titleLength + tailLength);
            // The shared buffer grows to the next multiple of its size that is above the record
            // length. For example, from 65536 bytes, a 70000-byte record gives 1 * 65536 + 65536 =
            // 131072.
            if (recordLength > bytes.Length)
            {
                int newSize = (recordLength/bytes.Length) * bytes.Length + bytes.Length;
                bytes = new byte[newSize];
            }

            logStream.Read(bytes, 0, recordLength);

            // The filters below match this whole text, header bytes included.
            string recordText = Encoding.UTF8.GetString(bytes, 0, recordLength);


            if (filter != null)
            {
                if (filter.regex != null)
                {
                    if (!filter.regex.IsMatch(recordText))
                    {
                        return -1;
                    }
                }
                else if (filter.wholeWord != null)
                {
                    if (!filter.wholeWord.IsMatch(recordText))
                    {
                        return -1;
                    }
                }
                else if (!string.IsNullOrEmpty(filter.text))
                {
                    // Plain text search ignores case unless caseSensitivity is set, and it
                    // compares culture-invariantly.
                    var stringComp = filter.caseSensitivity == false ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture;
                    if (recordText.IndexOf(filter.text, stringComp) < 0)
                    {
                        return -1;
                    }
                }
            }

            // CreateFilter passes a null line, so in that case only the match is decided and
            // nothing is decoded or called back.
            if (line != null)
            {
                line.InsertTime(timeStamp);
                line.InsertThreadBlock(thread, block);
                line.InsertLevel(LoggerLevel.ValueLevels[levelValue]);

                // Only the title and tail parts go into the line, as its title and its debug data;
                // the header bytes are skipped.
                // The lengths in the index are byte counts, so each part is decoded on its own.
                if (titleLength > 0)
                {
                    line.InsertTitle(Encoding.UTF8.GetString(bytes, headerLength, titleLength));
                }

                if (tailLength > 0)
                {
                    line.InsertDebugData(Encoding.UTF8.GetString(bytes, headerLength + titleLength, tailLength));
                }

                

                // The transformer sees the filled line before the callback does.
                if (recordLineTransformer != null)
                {
                    recordLineTransformer.TransformRecordLine(line);
                }


                // A false result from the callback makes this entry fail, which ends the parse
                // loop. An exception from the callback is logged, and the entry still counts as
                // read.
                try
                {
                    if (onLineParsed != null)
                    {
                        if (!onLineParsed(line, offset, recordText))
                        {
                            return -2;
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logs.Add(exception);
                }
            }

            // A match returns its record's byte offset in the index, which is never negative.
            return begin;
        }

        /// <summary>
        /// The filter index file is closed but stays on disk.
        /// </summary>
        public void Close()
        {
            filterIndexStream.Close();
            logStream.Close();
            indexStream.Close();
        }

        /// <summary>
        /// Returns the number of entries, or of matching entries while a filter is set. It returns
        /// 0 while the filter index is being rebuilt.
        /// </summary>
        public int Count()
        {
            if (isCreateFilter)
            {
                return 0;
            }

            int all = (int) indexStream.Length;
            if (filter != null)
            {
                // When the index has grown since the last filtered count, the filter index is
                // rebuilt before counting, so new matches are included.
                if (oldLength != all)
                {
                    CreateFilter();
                }
                oldLength = all;
                all = (int)filterIndexStream.Length;
            }

            return all/LoggerWriter.IndexEntrySize;
        }


        /// <summary>
        /// Reads every index record with the filter applied and copies each match from buffer into
        /// the filter index; a -2 result ends the scan early. isCreateFilter keeps Read and Count
        /// away from the half-built file and stops a nested rebuild, and the finally block clears
        /// it even if a read throws.
        /// </summary>
        private void CreateFilter()
        {
            try
            {
                if (isCreateFilter)
                {
                    return;
                }

                isCreateFilter = true;

                filterIndexStream.SetLength(0);
                if (filter == null)
                {
                    return;
                }

                int all = (int)(indexStream.Length / LoggerWriter.IndexEntrySize);
                for (int i = 0; i < all; i++)
                {
                    long result = Read(i, null, indexStream, null, null);
                    if (result == -2)
                    {
                        break;
                    }

                    if (result == -1)
                    {
                        continue;
                    }


                    filterIndexStream.Write(buffer, 0, buffer.Length);
                    filterIndexStream.Flush();
                }
            }
            finally
            {
                isCreateFilter = false;
            }
        }
    }


    /// <summary>
    /// The constructor stores this instance in a static field and starts a thread named
    /// LoggerReader. A second instance built while one exists returns early with isRun false, so
    /// all of its public methods return their empty or false results.
    /// </summary>
    public sealed class LoggerReader : IDisposable
    {
        #region Private
        private volatile EventWaitHandle waitHandle = null;
        #endregion

        private static LoggerReader instance = null;
        
        /// <summary>
        /// True from the moment the reading thread enters its loop until it has released its files,
        /// so a new instance waits for the old thread to finish.
        /// </summary>
        private static volatile bool isStarted = false;


        private readonly string baseFilePath = null;
        private readonly int depthLogRotation = 0;

        /// <summary>
        /// Fixed number of task slots; AddTask fails when all of them hold pending tasks.
        /// </summary>
        private readonly int tasksBufferSize = 0;

        /// <summary>
        /// Longest wait, in milliseconds, between passes when no task arrives.
        /// </summary>
        private readonly int sleepTime = 1000;

        private Thread readingThread = null;
        private volatile bool isRun = false;

        private List<Task> tasks = null;
        /// <summary>
        /// Slots 0 to countTask - 1 are in use. Later slots are preallocated but are not looked at
        /// until AddTask appends to them.
        /// </summary>
        private volatile int countTask = 0;

        private Dictionary<string, IEntryReader> fileReaders = null;
        private byte[] readbuffer = null;

        private IRecordLineTransformer recordLineTransformer = null;

        public LoggerReader(string baseFilePath, int depthLogRotation, int tasksBufferSize, IRecordLineTransformer recordLineTransformer, int sleepTime = 1000)
        {
            if (instance != null)
            {
                return;
            }
            instance = this;

            // A previous reader's thread may still be closing its files, so this waits until it is
            // done and the two threads never overlap.
            while (isStarted)
            {
                Thread.Sleep(0);
            }

            this.baseFilePath = baseFilePath;
            this.depthLogRotation = depthLogRotation >= 0 ? depthLogRotation : 0;

            this.tasksBufferSize = tasksBufferSize;

            this.sleepTime = sleepTime;

            this.recordLineTransformer = recordLineTransformer;

            tasks = new List<Task>();
            for (int t = 0; t < tasksBufferSize; ++t)
            {
                tasks.Add(new Task());
            }

            waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
            fileReaders = new Dictionary<string, IEntryReader>();
            
            isRun = true;
            readingThread = new Thread(DoingReads);
            readingThread.Name = "LoggerReader";
            // The base path is passed as the thread's argument; DoingReads exits at once if it is
            // null or empty.
            readingThread.Start(baseFilePath);
        }

        public static bool IsStarted
        {
            get
            {
                return isStarted;
            }
        }
        
        public string GetFilePath(int depth)
        {
            // Example with base app.log and rotation depth 3: depth 5 gives app.log.3, and depth
            // -1 gives app.log.
            if (depth < 1)
            {
                return baseFilePath;
            }

            if (depth > depthLogRotation)
            {
                depth = depthLogRotation;
            }
            return (baseFilePath + "." + depth);
        }

        public int GetCountEntries(string filePath)
        {
            if (!isRun)
            {
                return 0;
            }


            IEntryReader reader = GetOrCreateFileRead(filePath);
            if (reader == null)
            {
                return 0;
            }

            // Counted under the lock the reading thread holds while it runs a task, because both
            // use the same streams.
            lock (lockForAddFileInfo) { return reader.Count(); }
        }

        public EntryReaderFilter GetEntryReaderFilter(string filePath)
        {
            if (!isRun)
            {
                return null;
            }


            IEntryReader reader = GetOrCreateFileRead(filePath);
            if (reader == null)
            {
                return null;
            }

            return reader.Filter;
        }

        public void SetEntryReaderFilter(string filePath, EntryReaderFilter filter)
        {
            if (!isRun)
            {
                return;
            }


            IEntryReader reader = GetOrCreateFileRead(filePath);
            if (reader == null)
            {
                return;
            }

            // Setting the filter rebuilds the filter index, so it must not run while a task is
            // reading the same streams.
            lock (lockForAddFileInfo) { reader.Filter = filter; }
        }

        /// <summary>
        /// Only stops the loop and wakes the thread; the thread itself closes the files and clears
        /// isStarted. Clearing instance at once lets a new reader be built, and that reader then
        /// waits on isStarted.
        /// </summary>
        public void Dispose()
        {
            if (!isRun) { return; }
            instance = null;
            isRun = false;

            if (waitHandle != null)
            {
                waitHandle.Set();
            }
        }


        public bool AddReadTask(ReadTask callback, int depth, bool zipped)
        {
            // A negative depth asks for every file, from the live one to the deepest copy. A depth
            // beyond the rotation depth is rejected.
            if (!isRun || callback == null || depth > depthLogRotation)
            {
                return false;
            }


            return AddTask(callback, depth, zipped, null, null, null, 0, null, 0);
        }

        public bool AddParseTask(ParseTask onLinesParsed,  Func<ReaderRecordLine, int, string, bool> onLineParsed, List<ReaderRecordLine> lines, int count, string filePath, int offset)
        {
            if (!isRun || onLinesParsed == null || count < 1 || lines == null || offset < 0)
            {
                return false;
            }

            // GetOrCreateFileRead treats null as the base file, so both forms reach the same
            // cached reader.
            if (filePath == baseFilePath)
            {
                filePath = null;
            }

            return AddTask(null, 0, false, onLinesParsed, onLineParsed, lines, count, filePath, offset);
        }

        
        private object lockForAddTask = new object();
        /// <summary>
        /// Reuses the first completed slot among those in use, and otherwise appends a slot. It
        /// fails only when all tasksBufferSize slots hold pending tasks. Each success signals the
        /// wait handle so the thread wakes at once.
        /// </summary>
        private bool AddTask(ReadTask readCallback, int depth, bool zipped, ParseTask onLinesParsed, Func<ReaderRecordLine, int, string, bool> onLineParsed, List<ReaderRecordLine> lines, int count, string filePath, int offset)
        {
            lock (lockForAddTask)
            {
                if (!isRun) { return false; }

                for (int i = 0; i < countTask; i++)
                {
                    Task existedTask = tasks[i];
                    if (!existedTask.isCompleted) { continue; }

                    tasks[i].Insert(readCallback, depth, zipped, onLinesParsed, onLineParsed, lines, count, filePath, offset);
                    waitHandle.Set();
                    return true;
                }


                if (countTask >= tasksBufferSize)
                {
                    return false;
                }

                tasks[countTask].Insert(readCallback, depth, zipped, onLinesParsed, onLineParsed, lines, count, filePath, offset);
                countTask++;
                waitHandle.Set();
            }

            return true;
        }


        /// <summary>
        /// Loop of the reading thread. Each pass runs every pending slot up to a snapshot of
        /// countTask, then waits for a signal or for sleepTime milliseconds.
        /// </summary>
        private void DoingReads(object parameters)
        {
            string filepath = null;
            if (parameters != null && parameters is string)
            {
                filepath = (string)parameters;
            }
            if (string.IsNullOrEmpty(filepath))
            {
                return;
            }

            // Reading waits until the writer has started, so the files and their indexes exist
            // before they are opened, or until Dispose when the writer never starts.
            while (!LoggerWriter.IsStarted && isRun)
            {
                Thread.Sleep(10);
            }

            isStarted = true;
            while (isRun)
            {
                int count = countTask;

                for (int i = 0; i < count; ++i)
                {
                    Task task = tasks[i];
                    if (task.isCompleted) { continue; }

                    // A task shares the files' streams and buffers with the caller's thread, which
                    // counts and filters under the same lock.
                    lock (lockForAddFileInfo) { ExecTask(task); }
                }

                // If a slot was appended during the pass, the next pass starts without waiting. A
                // reused slot does not change countTask, but its Set leaves the auto-reset handle
                // signalled, so WaitOne returns at once.
                if (isRun && count == countTask)
                {
                    waitHandle.WaitOne(sleepTime);
                }
            }

            // Cleanup runs on this thread after the last task, so no task can still be using a
            // stream when it is closed.
            DisposeThread();
        }


        private void DisposeThread()
        {
            foreach (var reader in fileReaders.Values)
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            fileReaders.Clear();

            waitHandle.Close();

            tasks.Clear();
            tasks = null;

            fileReaders = null;

            readingThread = null;

            // Cleared last, so a waiting constructor goes on only after the files are closed.
            isStarted = false;
        }

        /// <summary>
        /// Read tasks carry readCallback and parse tasks carry onLinesParsed. A failure is logged,
        /// and the slot is marked completed either way so it can be reused.
        /// </summary>
        private void ExecTask(Task task)
        {
            try
            {
                //Reading LogFile
                if (task.readCallback != null)
                {
                    if (task.zipped)
                    {
                        ExecZipTask(task);
                    }
                    else
                    {
                        ExecReadTask(task);
                    }
                }
                //Parsing LogFile
                else if (task.onLinesParsed != null)
                {
                    ExecParseTask(task);
                }
            }
            catch(Exception exception)
            {
                Logs.Add(exception);
            }

            task.isCompleted = true;
        }

        /// <summary>
        /// Sends one result per file depth; with depth -1 and rotation depth 2 that is three
        /// callbacks, for depths 0, 1 and 2. A file that cannot be read gives null bytes for its
        /// depth instead of ending the task.
        /// </summary>
        private void ExecReadTask(Task task)
        {
            int fileDepth = (task.depth < 0) ? 0 : task.depth;
            int maxDepth = (task.depth < 0) ? depthLogRotation : task.depth;

            for (; fileDepth <= maxDepth; fileDepth++)
            {
                // A new result is created on each iteration, so each queued callback sees its own
                // file.
                ResultRead result = new ResultRead();
                result.bytes = null;

                try
                {
                    // A file that cannot be opened yields a null reader. Using it throws, and the
                    // catch below sets bytes to null.
                    IEntryReader entryReader = GetOrCreateFileRead(GetFilePath(fileDepth));
                    long logLength = entryReader.LogStream.Length;

                    result.bytes = new byte[logLength];

                    entryReader.LogStream.Position = 0;
                    entryReader.LogStream.Read(result.bytes, 0, (int)logLength);
                }
                catch(Exception)
                {
                    result.bytes = null;
                }
                result.depth = fileDepth;
                result.zipped = false;

                ReadTask callback = task.readCallback;
                BaseThreadDispatcher.Current.InvokeOnMainThread(() => callback(result));
            }
        }


        /// <summary>
        /// Builds one zip holding every existing file in the depth range and sends a single result.
        /// With DotNetZip, WriteDelegate writes each entry's content only when Save runs, so the
        /// files are read into the archive at that point.
        /// </summary>
        private void ExecZipTask(Task task)
        {
            using (Ionic.Zip.ZipFile zipFile = new Ionic.Zip.ZipFile())
            {
                int fileDepth = (task.depth < 0) ? 0 : task.depth;
                int maxDepth = (task.depth < 0) ? depthLogRotation : task.depth;

                for (; fileDepth <= maxDepth; fileDepth++)
                {
                    string filePath = GetFilePath(fileDepth);
                    try
                    {
                        // Files that do not exist, or that fail to be added, are left out without
                        // an error.
                        if (File.Exists(filePath))
                        {
                            zipFile.AddEntry(Path.GetFileName(filePath), WriteDelegate);
                        }
                    }
                    catch(Exception)
                    {

                    }
                }


                ResultRead result = new ResultRead();
                result.bytes = null;

                using (MemoryStream msOut = new MemoryStream())
                {
                    zipFile.Save(msOut);

                    result.bytes = msOut.ToArray();
                }

                result.depth = task.depth;
                result.zipped = true;

                ReadTask callback = task.readCallback;
                BaseThreadDispatcher.Current.InvokeOnMainThread(() => callback(result));
            }
        }

        /// <summary>
        /// Rebuilds the source path from the base file's directory and the entry name, so every
        /// rotated copy is expected beside the base file. It copies the whole log in 1 KB chunks
        /// and restores the stream position afterwards; if the reader cannot be opened, the entry
        /// stays empty.
        /// </summary>
        private void WriteDelegate(string entryName, Stream stream)
        {
            string directory = Path.GetDirectoryName(baseFilePath);
            string file = Path.GetFileName(entryName);
            string sourceFileName = Path.Combine(directory, file);

            IEntryReader entryReader = GetOrCreateFileRead(sourceFileName);
            if (entryReader == null) { return; }

            if (readbuffer == null)
            {
                readbuffer = new byte[1024];
            }

            int n;
            long position = entryReader.LogStream.Position;
            entryReader.LogStream.Position = 0;
            do
            {
                n = entryReader.LogStream.Read(readbuffer, 0, readbuffer.Length);
                stream.Write(readbuffer, 0, n);
            }
            while (n != 0);

            entryReader.LogStream.Position = position;
        }

        private void ExecParseTask(Task task)
        {
            IEntryReader reader = GetOrCreateFileRead(task.filePath);
            ParseTask callback = task.onLinesParsed;

            if (reader == null || task.lines == null)
            {
                // A file that cannot be opened is reported as a null result.
                BaseThreadDispatcher.Current.InvokeOnMainThread(() => callback(null));
                return;
            }
            

            ResultParse result = new ResultParse();
            result.lines = task.lines;

            int i = 0;
            for (int all = task.lines.Count; i < task.count && i < all; i++)
            {
                ReaderRecordLine line = task.lines[i];
                line.Clear();
                if (!reader.Read(i + task.offset, line, task.onLineParsed, recordLineTransformer)) { break; }
            }

            result.count = i;
            result.offset = task.offset;

            BaseThreadDispatcher.Current.InvokeOnMainThread(() => callback(result));
        }


        /// <summary>
        /// One reusable slot; a task is either a read (readCallback set) or a parse (onLinesParsed
        /// set). A fresh slot starts with isCompleted false, but the loop never reaches it before
        /// AddTask has filled it and raised countTask.
        /// </summary>
        private class Task
        {
            public volatile bool isCompleted;

            public ReadTask readCallback;
            public int depth;
            public bool zipped;

            public ParseTask onLinesParsed;
            public Func<ReaderRecordLine, int, string, bool> onLineParsed;
            public List<ReaderRecordLine> lines;
            public int count;
            public string filePath;
            public int offset;

            public void Insert(ReadTask readCallback, int depth, bool zipped, ParseTask onLinesParsed, Func<ReaderRecordLine, int, string, bool> onLineParsed, 
                List<ReaderRecordLine> lines, int count, string filename, int offset)
            {
                this.readCallback = readCallback;
                this.depth = depth;
                this.zipped = zipped;

                this.onLinesParsed = onLinesParsed;
                this.onLineParsed = onLineParsed;
                this.lines = lines;
                this.count = count;

                filePath = filename;
                this.offset = offset;

                // Published last: the reader thread runs a slot as soon as it sees it not completed.
                isCompleted = false;
            }
        }


        private object lockForAddFileInfo = new object();
        /// <summary>
        /// Null or empty means the base file. Readers are cached per path. If the log or its index
        /// cannot be opened, the constructor's exception is swallowed, null is returned and nothing
        /// is cached, so a later call tries again. The lock is re-entrant, so calls from a task
        /// that already holds it do not deadlock.
        /// </summary>
        private IEntryReader GetOrCreateFileRead(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                filePath = baseFilePath;
            }

            IEntryReader result = null;
            try
            {
                lock (lockForAddFileInfo)
                {
                    if (!fileReaders.TryGetValue(filePath, out result))
                    {
                        result = new EntryReader(filePath);
                        fileReaders.Add(filePath, result);
                    }
                }
            }
            catch(Exception)
            {
                result = null;
            }

            return result;
        }
    }
}
