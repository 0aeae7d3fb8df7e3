/*
 * Calls a tick delegate again and again on a runner thread, pausing a set number of milliseconds
 * between calls, until the runner reports it is stopping.
 */
namespace Evdevo.BrisaRa
{
  public class TimerRunner : ThreadRunner
  {
    private Proc tickProc;
    private int waitBetweenMillis;

    public TimerRunner(CorePriority priority, int waitBetweenMillis, Proc tickProc)
      : base(priority, false)
    {
      this.waitBetweenMillis = waitBetweenMillis;
      this.tickProc = tickProc;
    }

    protected override void Run()
    {
      while (true)
      {
        // The tick runs outside the lock and before any stop check.
        tickProc();
        lock (SyncLock)
        {
          if (IsStopping)
            break;
          System.Threading.Monitor.Wait(SyncLock, waitBetweenMillis);
          // Wait releases SyncLock while it sleeps; checking again after waking skips one more
          // tick once stopping.
          if (IsStopping)
            break;
        }
      }
    }
  }
}
