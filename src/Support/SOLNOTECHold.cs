/*
 * Repeats an action on a timer while a button is held, up to maxRepeats timer ticks. start
 * replaces any running timer and bumps a generation counter that each tick captures. stop and
 * Dispose bump it again, so ticks or posted calls from an older hold find a stale generation and
 * do nothing. An _isRepeating guard skips ticks until the previous posted call has run.
 */
using System;

namespace SOLNOTEC.Support
{
    public class SOLNOTECHold : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        
        private readonly object _lock = new object();
        private SOLNOTECTimer _hold;
        private int _generation;
        private int _repeats;
        /// <summary>
        /// Counted per timer tick, including ticks skipped while a repeat is still pending. With
        /// 40, tick 41 disposes the timer, so isHeld turns false even without stop.
        /// </summary>
        public int maxRepeats = 40;
        public double intervalMs = 250;
        private bool _isRepeating;
        private bool _disposed;

        public SOLNOTECHold() {}
        public bool isHeld
        {
            get { lock (_lock) return _hold != null; }
        }
        
        public void start(Action repeat, Action<Action> post = null)
        {
            onConsole?.Invoke("SOLNOTECHold.start");
            
            if (repeat == null) return;
            
            lock (_lock)
            {
                // After Dispose, start does nothing, so no new hold can begin.
                if (_disposed) return;
                
                // Cancel prior timer if one was already running (i.e. button held again) then start a new hold
                _hold?.Dispose();
                _repeats = 0;
                _isRepeating = false;
                int gen = ++_generation;
                _hold = new SOLNOTECTimer(() => fire(gen, repeat, post), intervalMs, true, true);
            }
        }

        public void stop()
        {
            onConsole?.Invoke("SOLNOTECHold.stop");
            
            lock (_lock)
            {
                _hold?.Dispose();
                _hold = null;
                _generation++;
            }
        }
        
        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECHold.Dispose");
            
            lock (_lock) _disposed = true;
            stop();
        }

        private void fire(int gen, Action repeat, Action<Action> post)
        {
            onConsole?.Invoke($"SOLNOTECHold.fire {gen} {_repeats}");
            
            // Check whether hold still alive and not past the safety repeat limit
            lock (_lock)
            {
                if (gen != _generation || _hold == null) return;
                if (++_repeats > maxRepeats)
                {
                    _hold.Dispose();
                    _hold = null;
                    return;
                }
                
                // Ensure no more than one at a time, i.e. jam hold driver
                if (_isRepeating) return;
                // The guard is cleared by cleared once the posted call has run or failed to post,
                // so a slow main thread holds at most one queued repeat per hold.
                _isRepeating = true;
            }
            
            // Complete repeat one shot pulse when done
            var complete = new Action(() => this.fire(gen, repeat));
            
            // Post to main thread
            if (post == null)
            {
                // Without post, the action runs directly inside this tick's callback.
                complete();
                return;
            }

            try
            {
                post(complete);
            }
            catch (Exception e)
            {
                cleared(gen);
                onException?.Invoke("SOLNOTECHold.fire", e);
            }
        }
        private void fire(int gen, Action repeat)
        {
            try
            {
                // Fire if on schedule
                bool isOk;
                // Rechecked at run time because stop, a new start or the repeat limit may have
                // ended the hold while the call waited in the post queue.
                lock (_lock) isOk = gen == _generation && _hold != null;
                if (isOk) repeat();
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHold.fire", e);
            }
            finally
            {
                // Reset guard, driver should have had a chance to call again
                cleared(gen);
            }
        }
        private void cleared(int gen)
        {
            lock (_lock)
            {
                // A stale generation leaves the flag alone because start already reset it for the
                // new hold. A late reset from an old call could let two repeats of the new hold
                // overlap.
                if (gen == _generation) _isRepeating = false;
            }
        }
    }
}
