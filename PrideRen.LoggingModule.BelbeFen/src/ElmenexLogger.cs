/*
 * Ties a log file to a write path that has one buffer per thread and to a read path that is
 * created when first needed. The constructor first rotates the old copies of the file and then
 * creates a LoggerWriter on it. Each thread that calls Add gets its own InternalLogger buffer,
 * which is registered once with that writer. Reading, parsing, counting and filtering all go
 * through one LoggerReader, which is built on first use and only while the writer exists. Dispose
 * releases the writer and the reader; after that, the read and write methods return their empty or
 * false results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Level = global::LoggerLevel.Level;

namespace PrideRen.LoggingModule.BelbeFen
{
    public sealed class ElmenexLogger : ILogger, IModule, IDisposable
    {
        /// <summary>
        /// ThreadStatic gives each thread its own buffer, so Add never shares one across threads
        /// and needs no lock.
        /// </summary>
        [ThreadStatic]
        private static InternalLogger internalLogger = null;


        /// <summary>
        /// Dispose compares this with the exact runtime type of the global logger, so a logger of
        /// another type does not match.
        /// </summary>
        private System.Type _selfType                   = typeof(ElmenexLogger);

        private LoggerWriter writer                     = null;
        private LoggerReader reader                     = null;

        private int loggerBufferSize                    = 0;

        private string fileName                         = null;

        private int depth                               = 0;
        private int maxTasksInReader                    = 0;

        /// <summary>
        /// Passed to each InternalLogger. True makes a full buffer wait for the writer; false drops
        /// entries and counts how many were lost.
        /// </summary>
        private bool isBlockMode                        = true;


        private IRecordLineTransformer recordLineTransformer = null;


        public ElmenexLogger(string fileName, int depthLogRotation, int entryCountInThread = 300, int entryCountInWriter = 600, int maxCountThreadsInWriter = 100,
            int maxCountTasksInReader = 100, bool isBlockMode = true, IRecordLineTransformer recordLineTransformer = null)
        {
            depth = depthLogRotation;
            // A negative rotation depth is treated as 0, which keeps no old copy.
            if (depth < 0) { depth = 0; }
            maxTasksInReader = maxCountTasksInReader;

            loggerBufferSize = entryCountInThread;
            this.fileName = fileName;
            this.isBlockMode = isBlockMode;
            this.recordLineTransformer = recordLineTransformer;

            // Rotation runs before the writer opens the file, so the writer starts on a fresh file
            // and the previous log has already become fileName.1 (or been deleted at depth 0).
            LogRotate();

            writer = new LoggerWriter(this.fileName, entryCountInWriter, maxCountThreadsInWriter, 500L, 5);
        }


        public int BPSWriting
        {
            get
            {
                return (writer == null ? 0 : writer.Bps);
            }
        }

        public string LogFileName
        {
            get { return fileName; }
        }

        public int Depth
        {
            get { return depth; }
        }


        public bool Init()
        {
            return global::Logs.InternalInit(this);
        }

        public void Dispose()
        {
            if (writer != null)
            {
                writer.Dispose();
                writer = null;
            }

            if (reader != null)
            {
                reader.Dispose();
                reader = null;
            }

            // The check is by type, not by instance, so any ElmenexLogger installed in Logs is
            // disposed along with this one.
            if (global::Logs.IsInitiated && global::Logs.GetLogger.GetType() == _selfType)
            {
                global::Logs.Dispose();
            }
        }

        public void WriterBpsSetting(bool enable, int updateInterval = 500)
        {
            if (writer == null) { return; }

            writer.BpsSetting(enable, updateInterval);
        }


        /// <summary>
        /// Depth 0 or less gives the live file, and larger depths are clamped to the rotation depth
        /// by LoggerReader.GetFilePath.
        /// </summary>
        public string GetFilePath(int depth)
        {
            if (!CheckNeedInitReader())
            {
                return null;
            }
            return reader.GetFilePath(depth);
        }

        /// <summary>
        /// Queues an asynchronous read whose callback runs later on the main thread. Depth -1
        /// covers every file, from the live one to the deepest copy. False means the writer is
        /// gone, or the reader rejected the task or had no free slot for it.
        /// </summary>
        public bool Read(ReadTask callback, int depth = -1, bool zipped = true)
        {
            if (!CheckNeedInitReader())
            {
                return false;
            }

            return reader.AddReadTask(callback, depth, zipped);
        }


        /// <summary>
        /// Queues a parse of up to count entries, starting at entry offset, into the caller's
        /// preallocated lines. IL2CPP builds skip null and bounds checks in this method.
        /// </summary>
        [Unity.IL2CPP.CompilerServices.Il2CppSetOption(Unity.IL2CPP.CompilerServices.Option.NullChecks, false)]
        [Unity.IL2CPP.CompilerServices.Il2CppSetOption(Unity.IL2CPP.CompilerServices.Option.ArrayBoundsChecks, false)]
        public bool Parse(ParseTask onLinesParsed, Func<ReaderRecordLine, int, string, bool> onLineParsed, List<ReaderRecordLine> lines, int count, string filePath, int offset)
        {
            if (!CheckNeedInitReader())
            {
                return false;
            }

            return reader.AddParseTask(onLinesParsed, onLineParsed, lines, count, filePath, offset);
        }


        [Unity.IL2CPP.CompilerServices.Il2CppSetOption(Unity.IL2CPP.CompilerServices.Option.NullChecks, false)]
        public int GetCountEntries(string filePath = null)
        {
            if (!CheckNeedInitReader())
            {
                return 0;
            }

            return reader.GetCountEntries(filePath);
        }

        public bool SetEntryReaderFilter(EntryReaderFilter filter, string filePath = null)
        {
            if (!CheckNeedInitReader())
            {
                return false;
            }

            reader.SetEntryReaderFilter(filePath, filter);

            return true;
        }

        public EntryReaderFilter GetEntryReaderFilter(string filePath = null)
        {
            if (!CheckNeedInitReader())
            {
                return null;
            }

            return reader.GetEntryReaderFilter(filePath);
        }
        

        /// <summary>
        /// The first call on a thread, or the first call after that thread's buffer was disposed,
        /// creates a new InternalLogger and registers it with the writer before the entry is
        /// stored.
        /// </summary>
        [Unity.IL2CPP.CompilerServices.Il2CppSetOption(Unity.IL2CPP.CompilerServices.Option.NullChecks, false)]
        public void Add(string text, object debug, Level level, StackTrace stackTrace)
        {
            if (writer == null) { return; }


            if (internalLogger == null || internalLogger.isDisposed)
            {
                internalLogger = new InternalLogger(loggerBufferSize, isBlockMode);
                if (internalLogger == null)
                {
                    return;
                }

                writer.Add(internalLogger);
            }

            internalLogger.Add(text, debug, level, stackTrace);
        }


        /// <summary>
        /// Shifts each copy one step deeper, starting from the deepest so nothing is overwritten
        /// before it has moved. With depth 2, log.1 replaces log.2 and then log becomes log.1. Each
        /// index file moves with its log.
        /// </summary>
        private void LogRotate()
        {
            if (!File.Exists(fileName)) { return; }


            // Spins until the file can be opened for read-write, so the renames below do not hit a
            // file that is still in use.
            while (IsFileLocked(fileName))
            {
                System.Threading.Thread.Sleep(0);
            }


            for (int i = depth; i > 0; i--)
            {
                string destFileName = fileName + "." + i;
                string destIdxName = destFileName + ".index";

                string sourceFileName = i <= 1 ? fileName : fileName + "." + (i - 1);
                string sourceIdxName = sourceFileName + ".index";

                if (File.Exists(sourceFileName))
                {
                    // File.Replace overwrites an existing destination, whereas File.Move throws on
                    // one.
                    if (File.Exists(destFileName)) { File.Replace(sourceFileName, destFileName, null); }
                    else { File.Move(sourceFileName, destFileName); }
                }

                if (File.Exists(sourceIdxName))
                {
                    if (File.Exists(destIdxName)) { File.Replace(sourceIdxName, destIdxName, null); }
                    else { File.Move(sourceIdxName, destIdxName); }
                }
            }

            // Depth 0 keeps no copy: the old log goes, or the writer would wait for it forever.
            if (depth == 0) { File.Delete(fileName); File.Delete(fileName + ".index"); }
        }

        [Unity.IL2CPP.CompilerServices.Il2CppSetOption(Unity.IL2CPP.CompilerServices.Option.NullChecks, false)]
        private bool CheckNeedInitReader()
        {
            // No reader is made once the writer is disposed, so every read call reports failure
            // from then on.
            if (writer == null) { return false; }
            if (reader != null) { return true; }

            reader = new LoggerReader(fileName, depth, maxTasksInReader, recordLineTransformer);
            return true;
        }

        /// <summary>
        /// Reports the file as locked when opening it for read-write, sharing only reading, throws
        /// an IOException. Other exception types pass to the caller.
        /// </summary>
        public bool IsFileLocked(string name)
        {
            FileStream stream = null;

            try
            {
                stream = File.Open(name, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            }
            catch (IOException)
            {
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            return false;
        }
    }
}
