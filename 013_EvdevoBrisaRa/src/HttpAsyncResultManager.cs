/*
 * Tracks pending async results that can be aborted, and aborts them when the HTTP runtime shuts
 * down. The first enlisted result creates the set and starts one background thread. That thread
 * checks every two seconds and, on shutdown, aborts each tracked result. Results that completed
 * synchronously or report CanAbort false are never tracked. The set is shared between request
 * threads and the watcher, so every access takes syncLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Evdevo.BrisaRa
{
  public static class HttpAsyncResultManager
  {
    private static readonly object syncLock = new object();
    private static HashSet<IAsyncResult> incompleteAbortableResults;

    public static void EnlistResult(IAsyncResult result)
    {
      // Only results still pending and able to abort need tracking.
      if (result.CompletedSynchronously || !result.As<IAbortable>().SafeNav(r => r.CanAbort))
        return;
      lock (syncLock)
      {
        // Lazy creation under the lock means only one watcher thread is ever started.
        if (incompleteAbortableResults == null)
        {
          incompleteAbortableResults = new HashSet<IAsyncResult>();
          var thread = Singleton<Toolkit>.Instance.CreateThread("HttpAsyncResultManager", CorePriority.Normal, RunHttpRuntimeShutdownThread);
          // In the background, so that it keeps no process running.
          thread.IsBackground = true;
          thread.Start();
        }
        incompleteAbortableResults.Add(result);
      }
    }

    public static void DelistResult(IAsyncResult result)
    {
      lock (syncLock)
      {
        if (incompleteAbortableResults == null)
          return;
        incompleteAbortableResults.Remove(result);
      }
    }

    private static void RunHttpRuntimeShutdownThread(object state)
    {
      while (true)
      {
        if (Singleton<ServerToolkit>.Instance.IsHttpRuntimeShuttingDown())
        {
          IAbortable[] abortableArray = null;
          lock (syncLock)
            abortableArray = incompleteAbortableResults.OfType<IAbortable>().ToArray();
          foreach (var r in abortableArray)
          {
            var result = r;
            ((Proc) (() => result.Abort())).Try();
          }
        }
        Thread.Sleep(2000);
      }
    }
  }
}
