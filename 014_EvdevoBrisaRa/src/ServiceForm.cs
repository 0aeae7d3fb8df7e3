/*
 * Hosts a set of services inside a window. The constructor starts a worker thread at below-normal
 * priority that, for each service in order, hooks up its event log and starts it. Closing the form
 * stops the services in reverse order. The eventLogs list is shared between the worker thread and
 * the entry-written handler, so writes to it are locked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  public class ServiceForm : TraceForm
  {
    IEnumerable<ServiceBaseEx> services;
    Thread workerThread;
    List<EventLog> eventLogs;

    public ServiceForm(IEnumerable<ServiceBaseEx> services)
    {
      this.services = services.AssertArgumentNonNull();
      base.Text = "Service";

      eventLogs = new List<EventLog>();
      // Services start off the thread that builds the form, so the constructor returns without
      // waiting for them.
      workerThread = Toolkit.Instance.CreateThread(nameof(ServiceForm), CorePriority.BelowNormal, StartServices);
      workerThread.Start();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
      base.OnFormClosing(e);

      Proc p = null;
      // The reverse of start order, so a service started later is stopped before those started
      // earlier.
      foreach (var service in services.Reverse())
      {
        p = () => service.StopService();

        p.Try();
      }
    }

    void StartServices(object state)
    {
      Proc p = null;
      foreach (var service in services)
      {
        var list = eventLogs;

        // The handler is attached only for the first service that uses a given log name, so one
        // entry is not shown twice. Later services' logs are still added to the list, so their
        // sources pass the handler's filter.
        if (!list.Any(el => el.Log == service.EventLog.Log))
        {
          service.EventLog.EnableRaisingEvents = true;
          service.EventLog.EntryWritten += OnEventLogEntryWritten;
        }

        // Locked because the handler may be reading the list on another thread.
        lock (eventLogs)
          eventLogs.Add(service.EventLog);

        p = () => service.StartService();

        p.Try();
      }
    }

    void OnEventLogEntryWritten(object sender, EntryWrittenEventArgs e)
    {
      // Only entries from the sources of these services' event logs are shown; others written to
      // the same log are ignored. The list is locked, as the worker thread may still be adding to it.
      lock (eventLogs)
        if (eventLogs.Any(el => el.Source == e.Entry.Source))
        {
          // An entry from source Svc of type Error with text "disk full" gives "Svc Error: disk
          // full" plus a newline.
          var message = string.Format("{0} {1}: {2}{3}", e.Entry.Source, e.Entry.EntryType, e.Entry.Message, Environment.NewLine);
          Write(message);
        }
    }
  }
}
