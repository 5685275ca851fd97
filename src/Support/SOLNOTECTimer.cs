/*
 * Calls onElapsed once, or repeatedly, after an interval given in seconds, or in milliseconds
 * when inMilliseconds is set. Dispose stops it; a tick already running finishes.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECTimer : IDisposable
    {
        public delegate void onElapsed();

        private readonly onElapsed elapsed;
        private Timer timer;

        public SOLNOTECTimer(onElapsed elapsed, double interval, bool repeat, bool inMilliseconds)
        {
            this.elapsed = elapsed;
            long ms = (long)(inMilliseconds ? interval : interval * 1000d);
            timer = new Timer(tick, null, ms, repeat ? ms : Timeout.Infinite);
        }

        private void tick(object state)
        {
            if (timer == null) return;
            elapsed?.Invoke();
        }

        public void Dispose()
        {
            Timer t = Interlocked.Exchange(ref timer, null);
            if (t != null) t.Dispose();
        }
    }
}
