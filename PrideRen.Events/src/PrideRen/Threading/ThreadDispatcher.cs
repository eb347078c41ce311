/*
 * Runs work on three paths. PostTask queues actions that Update drains on whichever thread calls
 * it. PostTask with a delay parks actions until the deltas passed to Update use up that delay.
 * PostBackgroundTask queues actions for a worker thread that the constructor starts and an
 * AutoResetEvent wakes. The thread that constructs the dispatcher counts as main:
 * InvokeOnMainThread runs inline there and queues the action otherwise. Init stores one instance
 * in BaseThreadDispatcher.Current if none exists, and Dispose stops the worker.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using PrideRen.Threading;
using System.Diagnostics;

namespace PrideRen.Threading
{
    public class ThreadDispatcher : BaseThreadDispatcher
    {
        /// <summary>
        /// Reset to zero by each constructor and incremented by each worker thread as it names
        /// itself, so the first worker gets number 0.
        /// </summary>
        public static int Counter { get; private set; }

        private Queue<Action> _backgroundTasks = new Queue<Action>();

        private Queue<Action> _tasks = new Queue<Action>();
        private List<DelayedAction> _delayedTasks = new List<DelayedAction>();

        private Thread _workerThread;
        private AutoResetEvent _hasWorkEvent;

        /// <summary>
        /// Milliseconds; slow-task logging compares a task's elapsed time with this value, 1000 by
        /// default.
        /// </summary>
        private double _taskThreshold;

        class DelayedAction
        {
            public Action action;
            /// <summary>
            /// Time left before the action is due, reduced in place by each Update.
            /// </summary>
            public TimeSpan delay;

            public DelayedAction(Action action, TimeSpan delay)
            {
                this.action = action;
                this.delay = delay;
            }
        }

        /// <summary>
        /// The worker checks this only between batches, before it waits, so Dispose also sets the
        /// event to wake a waiting worker.
        /// </summary>
        private bool _shouldStopBackground;

        private Thread _creationThread;

        public ThreadDispatcher()
        {
            Counter = 0;
            DebugLevel = DebugLevel.None;
            TaskExecutionThreshold = TimeSpan.FromMilliseconds(1000);
            _creationThread = Thread.CurrentThread;

            _hasWorkEvent = new AutoResetEvent(false);
            _workerThread = new Thread(BackgroundWork);
            _workerThread.Start();
        }

        public override TimeSpan TaskExecutionThreshold
        {
            get { return TimeSpan.FromMilliseconds(_taskThreshold); }
            set { _taskThreshold = value.TotalMilliseconds; }
        }

        public override DebugLevel DebugLevel { get; set; }

        public override bool IsCurrentThreadMain
        {
            get { return _creationThread.ManagedThreadId == Thread.CurrentThread.ManagedThreadId; }
        }

        public override void PostBackgroundTask(Action action)
        {
            lock (_backgroundTasks)
            {
                _backgroundTasks.Enqueue(action);
            }
            // Set after the lock is released. Several Sets before the worker wakes count once, and
            // nothing is lost because each wake drains the whole queue.
            _hasWorkEvent.Set();
        }

        public override void Dispose()
        {
            if (_workerThread != null && _workerThread.IsAlive)
            {
                _shouldStopBackground = true;
                _hasWorkEvent.Set();
                // Join waits until the worker finishes the batch it took and then sees the stop
                // flag.
                _workerThread.Join();
                _workerThread = null;
            }
        }

        public override void InvokeOnMainThread(Action action)
        {
            if (IsCurrentThreadMain)
            {
                action();
            }
            else
            {
                PostTask(action);
            }
        }

        public override void PostTask(Action action)
        {
            if(Thread.CurrentThread.IsAlive)
            {
                lock (_tasks)
                {
                    _tasks.Enqueue(action);
                }
            }
            else
            {
                Logs.Add("Lock from dead thread, need check", LoggerLevel.ERROR);
            }
        }

        public override void PostTask(Action action, TimeSpan delay)
        {
            // A zero or negative delay skips the delayed list and queues the action for the next
            // Update.
            if (delay <= TimeSpan.Zero)
            {
                PostTask(action);
                return;
            }

            lock (_delayedTasks)
            {
                _delayedTasks.Add(new DelayedAction(action, delay));
            }
        }

        public override void Update(float deltaTime)
        {
            // _tasks before _delayedTasks, the order of a running task that posts a delayed task;
            // it also covers moving due tasks to the queue.
            lock (_tasks)
            lock (_delayedTasks)
            {
                if (_delayedTasks.Count > 0)
                {
                    // deltaTime is in seconds: 0.1 becomes 100 ms.
                    TimeSpan delta = TimeSpan.FromMilliseconds(deltaTime * TimeSpan.MillisecondsPerSecond);

                    // Walks backwards so that RemoveAt does not shift entries still to be visited.
                    // Tasks that fall due in the same Update enter the queue in reverse of the
                    // order they were added. Example: 250 ms with 0.1 s updates leaves 150, then
                    // 50, then −50, so the task is queued on the third Update.
                    for (int i = _delayedTasks.Count - 1; i >= 0; i--)
                    {
                        var task = _delayedTasks[i];
                        task.delay -= delta;

                        if (task.delay <= TimeSpan.Zero)
                        {
                            _tasks.Enqueue(task.action);
                            _delayedTasks.RemoveAt(i);
                        }
                    }
                }
            }

            // The lock stays held while tasks run. A task posting from this thread re-enters it,
            // and its action runs in this same drain; posts from other threads wait until the
            // drain ends.
            lock (_tasks)
            {
                while (_tasks.Count != 0)
                {
                    // Each task has its own try, so one failure does not stop the rest of the
                    // queue.
                    try
                    {
                        if (DebugLevel == DebugLevel.ShowSlowTargets)
                        {
                            TrackAndExecuteTask();
                        }
                        else
                        {
                            ExecuteTask();
                        }
                    }
                    catch (Exception ex)
                    {
                        //We do not rethrow exception, because it will crash app
                        global::Logs.Add(ex);
                        global::Logs.Add(Environment.StackTrace, LoggerLevel.FATAL);
                    }
                }
            }
        }

        #region Implementation

        public static void Init()
        {
            if (BaseThreadDispatcher.Current == null)
            {
                BaseThreadDispatcher.Current = new ThreadDispatcher();
            }
        }

        private void BackgroundWork()
        {
            Thread.CurrentThread.Name = string.Format("ThreadDispatcher background thread {0}", Counter++);

            Queue<Action> queue = new Queue<Action>();
            while (!_shouldStopBackground)
            {
                _hasWorkEvent.WaitOne();

                lock (_backgroundTasks)
                {
                    // An empty queue on waking goes straight back to the stop check, so the Set
                    // from Dispose ends the loop.
                    if (_backgroundTasks.Count == 0) continue;
                    while (_backgroundTasks.Count > 0)
                    {
                        queue.Enqueue(_backgroundTasks.Dequeue());
                    }
                }

                // Tasks run outside the lock, so posters are not blocked by slow work; an
                // exception is logged and the next task runs.
                while (queue.Count > 0)
                {
                    var task = queue.Dequeue();
                    try
                    {
                        task();
                    }
                    catch (Exception ex)
                    {
                        global::Logs.Add(ex);
                    }
                }
            }
        }

        private void ExecuteTask()
        {
            Action task = _tasks.Dequeue();
            task();
        }

        private void TrackAndExecuteTask()
        {
            var watch = Stopwatch.StartNew();

            Action task = _tasks.Dequeue();
            task();

            // A run that reaches the threshold, 1000 ms or more by default, is logged with its
            // delegate target. A task that throws skips this check.
            if (watch.ElapsedMilliseconds >= _taskThreshold)
            {
                global::Logs.Add(string.Format("[ThreadDispatcher: Slow task detected - {0} ms:\ntask target - {1}", watch.ElapsedMilliseconds, task.Target), LoggerLevel.WARNING);
            }
        }

        #endregion
    }
}
