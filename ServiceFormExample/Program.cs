using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Evdevo.BrisaRa;

// Starts two services in the service window: a listener on loopback, which starts, and one whose
// start fails, so an information and an error line show. Mono keeps event logs in files only when
// MONO_EVENTLOG_TYPE says so; unless set, they go to a folder under the temporary path.
static class Program
{
    [STAThread]
    static void Main()
    {
        if (Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE") == null)
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), "ServiceFormExample.EventLog"));

        var services = new ServiceBaseEx[] { new ListenerService(), new FailingService() };

        Application.Run(new ServiceForm(services));

        // Closes the logs while their file watchers still exist; Mono's finalizers would otherwise
        // close them in the wrong order on exit.
        foreach (var service in services)
            service.EventLog.Dispose();
    }

    class ListenerService : ServiceBaseEx
    {
        TcpListener listener;

        public ListenerService() : base("Example Listener", null) { }

        protected override void StartServiceInternal()
        {
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            EventLog.WriteEntry("Listening on " + listener.LocalEndpoint + ".", EventLogEntryType.Information);
        }

        protected override void StopServiceInternal()
        {
            listener?.Stop();
            listener = null;
        }
    }

    class FailingService : ServiceBaseEx
    {
        public FailingService() : base("Example Failing", null) { }

        protected override void StartServiceInternal()
        {
            throw new InvalidOperationException("Nothing to start.");
        }

        protected override void StopServiceInternal() { }
    }
}
