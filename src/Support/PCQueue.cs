/*
 * A producer/consumer queue: TryEnqueue adds an item for one worker thread, which hands each
 * item to onDequeued in order. A throwing handler goes to onException and the worker goes on.
 * The worker runs with the ambient scope that was current when the queue was built.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class PCQueue<T> : IDisposable
    {
        public Action<T> onDequeued;
        public Action<string, Exception> onException;

        private readonly string name;
        private readonly int capacity;
        private readonly object scope = SOLNOTECPolling.ambient;
        private readonly Queue<T> items = new Queue<T>();
        private readonly Thread worker;
        private bool stopped;
        private bool drain;

        public PCQueue(string name, ThreadPriority priority, int capacity)
        {
            this.name = name;
            this.capacity = capacity;
            worker = new Thread(run) { IsBackground = true, Name = name, Priority = priority };
            worker.Start();
        }

        /// <summary>
        /// False once the queue is stopped or holds capacity items.
        /// </summary>
        public bool TryEnqueue(T item)
        {
            lock (items)
            {
                if (stopped || items.Count >= capacity) return false;
                items.Enqueue(item);
                Monitor.Pulse(items);
                return true;
            }
        }

        /// <summary>
        /// Refuses new items; with drain the items already queued still run, else they are dropped.
        /// </summary>
        public void Stop(bool drain)
        {
            lock (items)
            {
                stopped = true;
                this.drain = drain;
                if (!drain) items.Clear();
                Monitor.Pulse(items);
            }
        }

        public void Dispose() => Stop(false);

        private void run()
        {
            SOLNOTECPolling.ambient = scope;
            while (true)
            {
                T item;
                lock (items)
                {
                    while (items.Count == 0 && !stopped) Monitor.Wait(items);
                    if (items.Count == 0 || (stopped && !drain)) return;
                    item = items.Dequeue();
                }
                try
                {
                    onDequeued?.Invoke(item);
                }
                catch (Exception ex)
                {
                    onException?.Invoke(name, ex);
                }
            }
        }
    }
}
