using System;
using System.Threading;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// An IAsyncResult that completes once, then calls the original callback; End returns the
    /// value or throws the exception that the operation ended with.
    /// </summary>
    public class AsyncResult<T> : IAsyncResult, IAbortable
    {
        readonly object syncLock = new object();
        ManualResetEvent waitHandle;
        bool isCompleted;

        public AsyncResult() { }

        public AsyncResult(AsyncCallback callback, object state)
        {
            this.OriginalCallback = callback;
            this.OriginalState = state;
        }

        public AsyncCallback OriginalCallback { get; set; }
        public object OriginalState { get; set; }
        public T ReturnValue { get; set; }
        public Exception Exception { get; set; }
        public bool CompletedSynchronously { get; set; }

        public object AsyncState
        {
            get { return this.OriginalState; }
        }

        public bool IsCompleted
        {
            get { lock (this.syncLock) return this.isCompleted; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get
            {
                lock (this.syncLock)
                    return this.waitHandle ?? (this.waitHandle = new ManualResetEvent(this.isCompleted));
            }
        }

        public virtual bool CanAbort
        {
            get { return false; }
        }

        public virtual void Abort()
        {
            throw new NotSupportedException();
        }

        public void Complete()
        {
            this.Complete(this.CompletedSynchronously);
        }

        public void Complete(bool completedSynchronously)
        {
            lock (this.syncLock)
            {
                if (this.isCompleted)
                    return;

                this.CompletedSynchronously = completedSynchronously;
                this.isCompleted = true;

                if (this.waitHandle != null)
                    this.waitHandle.Set();
            }

            if (this.OriginalCallback != null)
                this.OriginalCallback(this);
        }

        /// <summary>
        /// Starts an inner operation with begin; when it completes, end gives the return value.
        /// </summary>
        public void ExecuteAsync(Func<AsyncCallback, IAsyncResult> begin, Func<IAsyncResult, T> end)
        {
            try
            {
                begin(innerResult =>
                {
                    try
                    {
                        this.ReturnValue = end(innerResult);
                    }
                    catch (Exception ex)
                    {
                        this.Exception = ex;
                    }

                    this.Complete(innerResult.CompletedSynchronously);
                });
            }
            catch (Exception ex)
            {
                this.Exception = ex;
                this.Complete(true);
            }
        }

        public void ExecuteSync(Func<T> func)
        {
            try
            {
                this.ReturnValue = func();
            }
            catch (Exception ex)
            {
                this.Exception = ex;
            }

            this.Complete(true);
        }

        /// <summary>
        /// Waits for completion; throws the operation's exception, else returns its value.
        /// </summary>
        public T End()
        {
            if (!this.IsCompleted)
                this.AsyncWaitHandle.WaitOne();

            if (this.Exception != null)
                throw this.Exception;

            return this.ReturnValue;
        }
    }
}
