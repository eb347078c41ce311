/*
 * Holds one thread's log entries in a fixed array of reusable RecordLine slots. Add fills the
 * slots in order and stamps each entry with a running count and a time in microseconds. When the
 * array is full, Add sets isBlocked. In block mode it then waits for another thread to clear the
 * flag. Otherwise it drops new entries until the flag is cleared, then records how many were lost.
 * Dispose releases the array and the wait handle, after which Add does nothing.
 */
using PrideRen.ElmenexTime;
using Level = global::LoggerLevel.Level;
using System;
using System.Diagnostics;
using System.Threading;
using System.Security;

namespace PrideRen.LoggingModule.BelbeFen
{
    public sealed class InternalLogger : IDisposable
    {
        #region Public fields
        public readonly int bufferSize;
        #endregion

        #region Internal fields
        /// <summary>
        /// Set when the last slot is filled. Slots are not reused until another thread clears it,
        /// which is why the field is volatile.
        /// </summary>
        internal volatile bool isBlocked = false;
        internal volatile bool isResetting = false;

        /// <summary>
        /// Index of the next free slot. In non-block mode it stays at bufferSize while the buffer
        /// is full.
        /// </summary>
        internal volatile int next = 0;
        internal volatile RecordLine[] records = null;

        internal volatile Thread myThread = null;
        internal volatile bool isDisposed = false;
        #endregion

        #region Private fields
        /// <summary>
        /// Running number stamped on each entry. It also counts dropped entries, so gaps in the
        /// numbers show losses.
        /// </summary>
        private int recordCount = 0;

        private bool isBlockMode = true;
        /// <summary>
        /// Entries dropped since the last overflow note; reset once the note is written.
        /// </summary>
        private ulong lossCount = 0;

        private EventWaitHandle waitHandle = null;

        private ElmenexTime.ElmenexTime elmenexTime = null;
        #endregion

        public InternalLogger(int bufferSize, bool isBlockMode = true)
        {
            waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

            this.isBlockMode = isBlockMode;

            isDisposed = false;
            next = 0;
            recordCount = 0; 
            lossCount = 0;
            // Every slot is allocated up front and then reused, so Add allocates no RecordLine per
            // entry.
            records = new RecordLine[bufferSize];

            myThread = Thread.CurrentThread;

            for (int i = 0; i < bufferSize; i++)
            {
                records[i] = new RecordLine();
            }

            this.bufferSize = bufferSize;

            elmenexTime = new ElmenexTime.ElmenexTime();
        }

        public void Dispose()
        {
            if (isDisposed) { return; }

            records = null;
            next = 0;
            recordCount = 0;
            myThread = null;
            isBlocked = false;
            isDisposed = true;
            waitHandle.Close();
            waitHandle = null;
            elmenexTime = null;
        }

        [SecuritySafeCritical]
        public void Add(string title, object data, Level level, StackTrace stackTrace)
        {
            if (isDisposed) { return; }

            recordCount++;


            // Example with size 3: once slots 0 to 2 are filled, each Add while isBlocked is set
            // only raises lossCount. After the flag is cleared, slot 0 gets a FATAL note with the
            // loss count, and the new entry goes to slot 1.
            if (!isBlockMode && next >= bufferSize)
            {
                if (isBlocked) { lossCount++; return; }

                isResetting = false;

                records[0].Insert("InternalLogger.Add: Buffer overflow! Loss count=" + lossCount, global::LoggerLevel.FATAL, recordCount, elmenexTime.GetTimeInMicroseconds());
                lossCount = 0;

                next = 1;
            }


            // IDebug values are stored as their ToDebug(0) text, byte arrays through the byte
            // overload, and anything else as ToString(). If a conversion throws, the slot instead
            // gets a FATAL entry holding the exception message and the original title.
            if (data != null)
            {
                try
                {
                    // Cleared once a typed overload has stored the entry.
                    bool needsToString = true;

                    IDebug iDebug = data as IDebug;
                    if (iDebug != null)
                    {
                        records[next].Insert(title, iDebug.ToDebug(0), level, recordCount, elmenexTime.GetTimeInMicroseconds());
                        needsToString = false;
                    }
                    else
                    {
                        byte[] bData = data as byte[];
                        if (bData != null)
                        {
                            records[next].Insert(title, bData, level, recordCount, elmenexTime.GetTimeInMicroseconds());
                            needsToString = false;
                        }
                    }

                    if (needsToString)
                    {
                        records[next].Insert(title, data.ToString(), level, recordCount, elmenexTime.GetTimeInMicroseconds());
                    }
                }
                catch (Exception exception)
                {
                    records[next].Insert(exception.Message, title, global::LoggerLevel.FATAL, recordCount, elmenexTime.GetTimeInMicroseconds());
                }
            }
            else
            {
                records[next].Insert(title, level, recordCount, elmenexTime.GetTimeInMicroseconds());
            }
            
            if (stackTrace != null) { records[next].stackTrace = stackTrace; }
            next++;


            if (next >= bufferSize)
            {
                isBlocked = true;

                if (isBlockMode)
                {
                    // Waits in 1 ms steps until isBlocked is cleared or LoggerWriter reports that
                    // it is not started, then restarts at slot 0 either way.
                    while (isBlocked && LoggerWriter.IsStarted)
                    {
                        waitHandle.WaitOne(1);
                    }


                    next = 0;
                    isResetting = false;
                }
            }
        }
    }
}
