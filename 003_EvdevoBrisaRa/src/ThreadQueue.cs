using System.Collections.Generic;
using System.Threading;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// A ThreadRunner whose thread takes items in the order they were enqueued.
    /// </summary>
    public abstract class ThreadQueue<T> : ThreadRunner where T : class
    {
        readonly Queue<T> queue = new Queue<T>();
        readonly bool clearQueueOnStartingAndStopped;

        protected ThreadQueue(CorePriority priority, bool rerunOnException, bool crashOnException = false, bool clearQueueOnStartingAndStopped = false)
            : base(priority, rerunOnException, crashOnException)
        {
            this.clearQueueOnStartingAndStopped = clearQueueOnStartingAndStopped;
        }

        public void EnqueueItem(T item)
        {
            lock (this.SyncLock)
            {
                this.queue.Enqueue(item);
                Monitor.PulseAll(this.SyncLock);
            }
        }

        /// <summary>
        /// Waits for the next item; null once stopping.
        /// </summary>
        protected T DequeueItem()
        {
            T item;
            return this.DequeueItem(out item) ? item : null;
        }

        protected bool DequeueItem(out T item)
        {
            lock (this.SyncLock)
            {
                while (this.queue.Count == 0 && !this.IsStopping)
                    Monitor.Wait(this.SyncLock);

                item = this.IsStopping ? null : this.queue.Dequeue();
                return item != null;
            }
        }

        /// <summary>
        /// The next item, or null when the queue is empty; never waits.
        /// </summary>
        protected T TryDequeueItem()
        {
            lock (this.SyncLock)
                return this.queue.Count == 0 ? null : this.queue.Dequeue();
        }

        protected int GetQueueDepthLockless()
        {
            return this.queue.Count;
        }

        protected override void Run()
        {
            T item;

            while (this.DequeueItem(out item))
                this.ProcessItem(item);
        }

        protected virtual void ProcessItem(T item) { }

        protected override void OnStarting()
        {
            if (this.clearQueueOnStartingAndStopped)
                this.queue.Clear();
        }

        protected override void OnStopped()
        {
            if (this.clearQueueOnStartingAndStopped)
                this.queue.Clear();
        }
    }
}
