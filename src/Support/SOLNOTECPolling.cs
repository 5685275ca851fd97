/*
 * Calls onTimedout every interval seconds on a timer thread. Failed shortens the next wait to a
 * back-off that starts at 5 seconds and doubles with each further failure up to backoffMaximum;
 * Succeeded goes back to the interval. PollNow runs a poll at once. Calls never overlap.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECPolling : IDisposable
    {
        /// <summary>
        /// The scope of the code running on this thread; polling and queue threads run with the
        /// scope they were made for.
        /// </summary>
        [ThreadStatic] public static object ambient;

        public object scope = ambient;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onTimedout;
        public int backoffMaximum = 300;

        private const int cBackoffFirst = 5;
        private readonly object sync = new object();
        private Timer timer;
        private int intervalSeconds;
        private int failures;
        private int running;

        public void Start(int seconds)
        {
            onConsole?.Invoke("SOLNOTECPolling.Start " + seconds);
            lock (sync)
            {
                intervalSeconds = Math.Max(1, seconds);
                failures = 0;
                timer?.Dispose();
                timer = new Timer(tick, null, Timeout.Infinite, Timeout.Infinite);
                schedule(intervalSeconds);
            }
        }

        public void Failed()
        {
            lock (sync)
            {
                failures++;
                int wait = cBackoffFirst << Math.Min(failures - 1, 16);
                onConsole?.Invoke("SOLNOTECPolling.Failed " + failures);
                schedule(Math.Min(wait, Math.Max(backoffMaximum, cBackoffFirst)));
            }
        }

        public void Succeeded()
        {
            lock (sync)
            {
                if (failures == 0) return;
                failures = 0;
                schedule(intervalSeconds);
            }
        }

        public void PollNow()
        {
            lock (sync)
            {
                if (timer != null) timer.Change(0, Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECPolling.Dispose");
            lock (sync)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        private void schedule(int seconds)
        {
            if (timer != null) timer.Change(seconds * 1000L, Timeout.Infinite);
        }

        private void tick(object state)
        {
            if (Interlocked.Exchange(ref running, 1) == 1) return;
            ambient = scope;
            try
            {
                lock (sync)
                {
                    if (timer == null) return;
                    // the next poll is due an interval after this one unless Failed says sooner
                    schedule(intervalSeconds);
                }
                onTimedout?.Invoke();
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECPolling", ex);
            }
            finally
            {
                ambient = null;
                Interlocked.Exchange(ref running, 0);
            }
        }
    }
}
