using System;
using System.Threading;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Runs Run() on a thread of its own between EnsureRunState(true) and EnsureRunState(false).
    /// An exception from Run is traced; the run then starts again when rerunOnException is set,
    /// and is thrown on when crashOnException is set.
    /// </summary>
    public abstract class ThreadRunner : IDisposable
    {
        readonly CorePriority priority;
        readonly bool rerunOnException;
        readonly bool crashOnException;
        Thread thread;

        protected ThreadRunner(CorePriority priority, bool rerunOnException, bool crashOnException = false)
        {
            this.priority = priority;
            this.rerunOnException = rerunOnException;
            this.crashOnException = crashOnException;
            this.SyncLock = new object();
        }

        protected object SyncLock { get; private set; }

        protected bool IsStopping { get; private set; }

        public bool IsRunning
        {
            get { lock (this.SyncLock) return this.thread != null; }
        }

        protected abstract void Run();

        protected virtual void OnStarting() { }

        protected virtual void OnStopped() { }

        /// <summary>
        /// Starts the thread when it isn't running, or stops it and waits for it to end.
        /// </summary>
        public void EnsureRunState(bool runOrStop)
        {
            Thread threadToJoin;

            lock (this.SyncLock)
            {
                if (runOrStop)
                {
                    if (this.thread == null)
                    {
                        this.IsStopping = false;
                        this.OnStarting();
                        this.thread = Toolkit.Instance.CreateThread(this.GetType().Name, this.priority, this.RunThread);
                        this.thread.IsBackground = true;
                        this.thread.Start();
                    }

                    return;
                }

                threadToJoin = this.thread;

                if (threadToJoin == null)
                    return;

                this.SignalStopping();
            }

            if (threadToJoin != Thread.CurrentThread)
                threadToJoin.Join();
        }

        void RunThread(object state)
        {
            try
            {
                while (true)
                {
                    try
                    {
                        this.Run();
                        break;
                    }
                    catch (Exception ex)
                    {
                        TypeTrace<ThreadRunner>.TraceException(ex);

                        if (this.crashOnException)
                            throw;

                        if (!this.rerunOnException || this.IsStopping)
                            break;
                    }
                }
            }
            finally
            {
                lock (this.SyncLock)
                {
                    this.thread = null;
                    this.IsStopping = true;
                    this.OnStopped();
                }
            }
        }

        /// <summary>
        /// Wakes the thread from a wait on SyncLock.
        /// </summary>
        public void Signal()
        {
            lock (this.SyncLock)
                Monitor.PulseAll(this.SyncLock);
        }

        protected void SignalStopping()
        {
            lock (this.SyncLock)
            {
                this.IsStopping = true;
                Monitor.PulseAll(this.SyncLock);
            }
        }

        /// <summary>
        /// Waits up to the given time, or until signalled; false when stopping.
        /// </summary>
        protected bool WaitUnlessStopping(int milliseconds)
        {
            lock (this.SyncLock)
            {
                if (!this.IsStopping)
                    Monitor.Wait(this.SyncLock, Math.Max(0, milliseconds));

                return !this.IsStopping;
            }
        }

        /// <summary>
        /// Waits until the toolkit's millisecond count reaches the given one, unless stopping.
        /// </summary>
        protected bool WaitUnlessStoppingUntil(long millisecondCount)
        {
            return this.WaitUnlessStopping((int)Math.Min(int.MaxValue, millisecondCount - Toolkit.Instance.GetMillisecondCount()));
        }

        public virtual void Dispose()
        {
            this.EnsureRunState(false);
        }
    }
}
