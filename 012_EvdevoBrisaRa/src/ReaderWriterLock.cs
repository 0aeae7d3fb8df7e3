/*
 * Lets many readers or one writer in at a time through a one-slot semaphore: a writer takes it
 * alone, while readers take it as a group, the first in acquiring it and the last out releasing
 * it. Each acquire returns a cookie whose Dispose releases the lock once.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Threading;

namespace Evdevo.BrisaRa
{
    public class ReaderWriterLock
    {
        /// <summary>
        /// A semaphore has no thread affinity, so the release may come from a different thread than
        /// the acquire.
        /// </summary>
        Semaphore mainGate;
        ManualResetEvent readerGate;
        object criticalObject;
        int readerCount;

        public ReaderWriterLock()
        {
            this.mainGate = new Semaphore(1, 1);
            this.readerGate = new ManualResetEvent(false);
            this.criticalObject = new object();
        }

        public IDisposable AcquireReaderLock()
        {
            return AcquireLock(true);
        }

        public IDisposable AcquireWriterLock()
        {
            return AcquireLock(false);
        }

        IDisposable AcquireLock(bool readOrWrite)
        {
            if (readOrWrite)
            {
                bool shouldSignal;

                lock (this.criticalObject)
                {
                    // Deciding under the lock means exactly one reader sees the count leave zero
                    // and becomes the one that takes the semaphore.
                    shouldSignal = this.readerCount == 0;
                    this.readerCount++;
                }

                if (shouldSignal)
                {
                    this.mainGate.WaitOne();
                    this.readerGate.Set();
                }
                else
                {
                    // Blocks until the first reader holds the semaphore and has set the gate.
                    this.readerGate.WaitOne();
                }

                return new LockCookie { ReaderWriterLock = this, ReadOrWrite = true };
            }

            this.mainGate.WaitOne();

            return new LockCookie { ReaderWriterLock = this, ReadOrWrite = false };
        }

        void ReleaseLock(bool readOrWrite)
        {
            if (readOrWrite)
            {
                lock (this.criticalObject)
                {
                    this.readerCount--;

                    // The last reader closes the gate before returning the semaphore, so the next
                    // group of readers must wait again.
                    if (this.readerCount == 0)
                    {
                        this.readerGate.Reset();
                        this.mainGate.Release();
                    }
                }
            }
            else
            {
                this.mainGate.Release();
            }
        }

        class LockCookie : CriticalFinalizerObject, IDisposable
        {
            public ReaderWriterLock ReaderWriterLock;
            public bool ReadOrWrite;

            public bool Disposed;

            ~LockCookie()
            {
                Dispose();
            }

            public void Dispose()
            {
                // The flag keeps a second Dispose or the later finalizer from releasing the lock
                // twice.
                if (!Disposed)
                {
                    Disposed = true;
                    this.ReaderWriterLock.ReleaseLock(this.ReadOrWrite);
                    GC.SuppressFinalize(this);
                }
            }
        }
    }
}
