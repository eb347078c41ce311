/*
 * Drives GlobalEvents and the thread dispatcher without a game loop. Init registers a new
 * EventAggregator with GlobalEvents, makes sure BaseThreadDispatcher.Current exists, and starts a
 * timer that fires every 100 ms on thread-pool threads. Each tick passes the seconds since the
 * previous tick to the dispatcher's Update, which runs queued and due delayed tasks, and then
 * publishes MainUpdate. Dispose stops only the timer.
 */
using System;
using System.Threading;
using PrideRen.EventModel;
using PrideRen.Threading;

namespace PrideRen.Events
{
    public class EventSystemForConsole : IModule, IDisposable
    {
        private MainUpdate mainUpdateEvent;
        private Type selfType = typeof(EventSystemForConsole);
        private DateTime startDateTime;
        private float lastUpdateTime;
        private Timer timer;
        private int updating;
        private const int UpdateIntervalMs = 100;

        public bool Init()
        {
            // Time is measured from here, so the first tick's delta is the time since Init, about
            // 0.1 s.
            startDateTime = DateTime.Now;
            lastUpdateTime = 0f;
            if (!GlobalEvents.InternalInit(new EventAggregator()))
            {
                Logs.AddFormat("<{0}>.Init() GlobalEvents isn't initiated successfully",LoggerLevel.ERROR, selfType);
                return false;
            }

            ThreadDispatcher.Init();
            if (BaseThreadDispatcher.Current == null) throw new Exception("ThreadDispatcher.Current is null");
            BaseThreadDispatcher.Current.InvokeOnMainThread(() =>
                {
                });

            mainUpdateEvent = GlobalEvents.GetEvent<MainUpdate>();
            // The timer starts once GlobalEvents and the dispatcher exist, so no tick runs after
            // a failed Init.
            timer = new Timer(Update, null, UpdateIntervalMs, UpdateIntervalMs);

            return true;
        }

        public void Dispose()
        {
            timer.Dispose();
        }
        private void Update(object state)
        {
            // A tick that comes while the previous one still runs is skipped; the next delta
            // covers its time.
            if (Interlocked.Exchange(ref updating, 1) != 0) return;
            // Seconds since Init as a float; the delta given to Update is this minus the previous
            // tick's value, e.g. 0.3 − 0.2 = 0.1.
            float now = DateTimeNowToFloatTime();
            BaseThreadDispatcher.Current.Update(now - lastUpdateTime);
            lastUpdateTime = now;
            if (mainUpdateEvent != null)
            {
                mainUpdateEvent.Publish();
            }
            Interlocked.Exchange(ref updating, 0);
        }

        private float DateTimeNowToFloatTime()
        {
            return (float)(DateTime.Now - startDateTime).TotalSeconds;
        }

    }
}
