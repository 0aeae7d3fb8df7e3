/*
 * Adds to a Windows service a locked start and stop, event log messages, and a one-second timer
 * that restarts the work when a derived class reports it is needed. The timer also serves as the
 * running flag. Start, stop and each restarting tick all hold one lock. Pause and continue map to
 * stop and start. Derived classes supply StartServiceInternal and StopServiceInternal, and may
 * supply CheckNeedsRestart, which gets the time of the last check.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;

namespace Evdevo.BrisaRa
{
    public abstract class ServiceBaseEx : ServiceBase
    {
        Timer timer;
        object syncRoot;
        DateTime lastRestartCheck;

        protected ServiceBaseEx(string serviceName, object instance)
        {
            ServiceName = serviceName.GetFullyQualifiedServiceName(instance);
            CanStop = CanPauseAndContinue = true;
            // This class writes its own event log entries instead, through TryWriteEventLogEntry.
            AutoLog = false;
            syncRoot = new object();
        }

        protected abstract void StartServiceInternal();

        protected abstract void StopServiceInternal();

        protected virtual bool CheckNeedsRestart(DateTime since)
        {
            return false;
        }

        public bool IsRunning
        {
            get
            {
                // Only StartService sets the timer and only StopService clears it, so a failed
                // start still counts as running.
                return timer != null;
            }
        }

        public virtual void StartService()
        {
            lock (syncRoot)
            {
                if (IsRunning)
                    throw new InvalidOperationException("Already started.");
                try
                {
                    // Taken before the start, so changes made during it are seen on the first tick.
                    lastRestartCheck = DateTime.Now;
                    StartServiceInternal();
                    TryWriteEventLogEntry("Successfully started service.", EventLogEntryType.Information);
                }
                catch (Exception ex)
                {
                    // After a failed start the work is stopped and the lock is held through a
                    // five-second pause. The timer is still created below, so ticks go on and a
                    // derived restart check can retry the start.
                    TryWriteEventLogEntry("Failed to start service . " + ex, EventLogEntryType.Error);
                    StopServiceInternal();
                    Thread.Sleep(5000);
                }
                finally
                {
                    // The first tick comes one second after start, then one every second.
                    timer = new Timer(OnTimerTick, null, 1000, 1000);
                }
            }
        }

        public virtual void StopService()
        {
            lock (syncRoot)
            {
                if (!IsRunning)
                    throw new InvalidOperationException("Already stopped.");
                StopServiceInternal();
                TryWriteEventLogEntry("Stopped service.", EventLogEntryType.Information);
                timer.DisposeQuietly();
                timer = null;
            }
        }

        void OnTimerTick(object state)
        {
            // TryEnter skips a tick while a start, a stop or an earlier restart holds the lock, so
            // ticks don't pile up.
            if (Monitor.TryEnter(syncRoot))
                try
                {
                    if (IsRunning)
                        if (CheckNeedsRestart(lastRestartCheck))
                            try
                            {
                                // Taken before the restart and kept once it succeeds, so changes
                                // made during the restart are seen on the next tick.
                                DateTime restartTime = DateTime.Now;
                                StopServiceInternal();
                                StartServiceInternal();
                                TryWriteEventLogEntry("Successfully restarted service.", EventLogEntryType.Information);
                                lastRestartCheck = restartTime;
                            }
                            catch (Exception ex)
                            {
                                TryWriteEventLogEntry("Failed to restart service. " + ex, EventLogEntryType.Error);
                                StopServiceInternal();
                                // lastRestartCheck is not moved on after a failure, so the next
                                // check still compares against the time before it.
                                Thread.Sleep(5000);
                            }
                        else
                            lastRestartCheck = DateTime.Now;
                }
                finally
                {
                    Monitor.Exit(syncRoot);
                }
        }

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            // The guards on these four handlers avoid the exceptions that StartService and
            // StopService throw on a repeated call.
            if (!IsRunning)
                StartService();
        }

        protected override void OnStop()
        {
            base.OnStop();
            if (IsRunning)
                StopService();
        }

        protected override void OnPause()
        {
            base.OnPause();
            if (IsRunning)
                StopService();
        }

        protected override void OnContinue()
        {
            base.OnContinue();
            if (!IsRunning)
                StartService();
        }

        public override string ToString()
        {
            return ServiceName;
        }

        protected void TryWriteEventLogEntry(string message, EventLogEntryType entryType)
        {
            try
            {
                EventLog.WriteEntry(message, entryType);
            }
            catch (Exception ex)
            {
                Toolkit.Instance.TraceHandledException(ex);
            }
        }
    }
}
