/*
 * Lets callers wait asynchronously until a shared version number moves past the one they hold.
 * BeginWaitForChange completes at once if the stored version is already newer. Otherwise it queues
 * the result and either starts a background thread or pulses the lock to wake the running one.
 * That thread makes the blocking WaitForChange call to the session manager and completes queued
 * results when the version changes or their own timeouts pass. All state is static and guarded by
 * syncLock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Evdevo.BrisaRa
{
  public static class WaitForChangeManager
  {
    public static IAsyncResult BeginWaitForChange(long version, long? returnIfNoChangeAfterMilliseconds, AsyncCallback callback, object state)
    {
      WaitForChangeAsyncResult waitForChangeAsyncResult = new WaitForChangeAsyncResult
      {
        OriginalCallback = callback,
        OriginalState = state,
        ReturnIfNoChangeAfterTickCount = returnIfNoChangeAfterMilliseconds.HasValue ? Singleton<Toolkit>.Instance.GetMillisecondCount() + returnIfNoChangeAfterMilliseconds : null
      };
      lock (syncLock)
      {
        // An equal version still waits; only an older caller version returns the stored one at
        // once.
        if (version < WaitForChangeManager.version)
        {
          waitForChangeAsyncResult.ReturnValue = WaitForChangeManager.version;
          waitForChangeAsyncResult.CompletedSynchronously = true;
        }
        else if (Extensions.AddSafe(ref waitingResults, waitForChangeAsyncResult))
        {
          // When AddSafe reports true, a new thread is started; otherwise the running thread is
          // woken so it can take in the new waiter's deadline.
          Singleton<Toolkit>.Instance.CreateThread("WaitForChange", CorePriority.Lowest, RunThread).Start();
        }
        else
        {
          Monitor.Pulse(syncLock);
        }
      }
      if (waitForChangeAsyncResult.CompletedSynchronously)
      {
        // Complete runs after the lock is released, so the callback never runs while syncLock is
        // held.
        waitForChangeAsyncResult.Complete();
      }
      return waitForChangeAsyncResult;
    }

    public static IAsyncResult BeginWaitForChangeChain(long version, long? returnIfNoChangeAfterMilliseconds, AsyncCallback callback, object state, Func<long, object> executor)
    {
      AsyncResult<object> asyncResult = new AsyncResult<object>(callback, state);
      // If the wait ends with a version no newer than the caller's, for example after a timeout,
      // the chain yields null and the executor is skipped.
      asyncResult.ExecuteAsync(innerCallback => BeginWaitForChange(version, returnIfNoChangeAfterMilliseconds, innerCallback, null), innerResult => { var returnVersion = EndWaitForChange(innerResult);return returnVersion<= version ? null : executor(returnVersion); });
      return asyncResult;
    }

    public static long EndWaitForChange(IAsyncResult asyncResult)
    {
      return asyncResult.To<WaitForChangeAsyncResult>().ReturnValue;
    }

    public static object EndWaitForChangeChain(IAsyncResult result)
    {
      return result.To<AsyncResult<object>>().End();
    }

    private static void RunThread(object state)
    {
      lock (syncLock)
      {
        while (true)
        {
          // Staying at 0 when the remote call throws makes the check below complete every waiter
          // with the current version.
          var newVersion = 0L;
          long returnTick = long.MaxValue;
          var now = Singleton<Toolkit>.Instance.GetMillisecondCount();
          // Walks backwards so RemoveAt does not shift items that are still to be checked.
          for (var i = waitingResults.Count - 1; i >= 0; i--)
          {
            if (waitingResults[i].ReturnIfNoChangeAfterTickCount.HasValue )
            {
              if(waitingResults[i].ReturnIfNoChangeAfterTickCount < now)
              {
                waitingResults[i].ReturnValue = version;
                // Completion is queued to the thread pool so callbacks run outside the lock.
                ThreadPool.UnsafeQueueUserWorkItem(s => s.To<WaitForChangeAsyncResult>().Complete(), waitingResults[i]);
                waitingResults.RemoveAt(i);

              }
              else
              {
                returnTick = Math.Min(returnTick, waitingResults[i].ReturnIfNoChangeAfterTickCount ?? long.MaxValue);
              }
            }
          }
          if (waitingResults.Count > 0)
          {
            try
            {
              waitingSessionManager = waitingChannelPool.Borrow();
              // The lock is given up for the blocking call, so new waiters and aborts can proceed
              // meanwhile.
              using (syncLock.MonitorUnlock())
              {
                TypeTrace<WaitForChangeAsyncResult>.TraceMessage("Beginning waiting for change; version={0}", version);
                // The remote wait is bounded by the earliest deadline: with now at 1000 and a
                // deadline at 4000 it waits 3000 ms.
                newVersion = waitingSessionManager.WaitForChange(version, returnTick - now);
                TypeTrace<WaitForChangeAsyncResult>.TraceMessage("Ended waiting for change; version={0}", newVersion);
              }
            }
            catch (Exception ex)
            {
              TypeTrace<Exception>.TraceException(ex);
            }
            finally
            {
              Extensions.DisposeQuietly(ref waitingSessionManager);
            }
            // A nonzero result that is not newer leaves the waiters queued for another round.
            if (newVersion == 0 || newVersion > version)
            {
              if (newVersion > version)
              {
                version = newVersion;
              }
              foreach (var waitForChangeAsyncResult in waitingResults)
              {
                waitForChangeAsyncResult.ReturnValue = version;
                ThreadPool.UnsafeQueueUserWorkItem(s => s.To<WaitForChangeAsyncResult>().Complete(), waitForChangeAsyncResult);
              }
              waitingResults.Clear();
            }
          }
          if (waitingResults.Count == 0)
          {
            // With no waiters left, the thread lingers up to five seconds for a pulse before it
            // exits.
            syncLock.WaitSafe(5000);
            if (waitingResults.Count == 0)
            {
              break;
            }
          }
        }
        WaitForChangeManager.waitingResults = null;
      }
    }

    private class WaitForChangeAsyncResult : AsyncResult<long>
    {
      public override bool CanAbort
      {
        get
        {
          return true;
        }
      }

      public override void Abort()
      {
        lock (syncLock)
        {
          // Throws if this result is no longer queued, for example because it has already been
          // completed.
          if (WaitForChangeManager.waitingResults == null || !WaitForChangeManager.waitingResults.Remove(this))
          {
            throw new InvalidOperationException();
          }
          if (waitingSessionManager != null)
          {
            waitingSessionManager.Abort();
          }
        }
        Complete();
      }

      public long? ReturnIfNoChangeAfterTickCount { get; set; }
    }

    private static object syncLock = new object();
    private static IList<WaitForChangeAsyncResult> waitingResults;
    private static ISessionManagerChannel waitingSessionManager;
    /// <summary>
    /// The Session Manager's endpoint over HTTP answers one call at a time on Mono, so the long
    /// wait goes through an endpoint of its own.
    /// </summary>
    private static readonly ServiceChannelPool<ISessionManagerChannel> waitingChannelPool = new ServiceChannelPool<ISessionManagerChannel>("WaitForChange");
    private static long version;
  }
}
