extern alias Server;

using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Server::Evdevo.BrisaRa;
using Xunit;

namespace Evdevo.BrisaRa.Tests
{
    /// <summary>
    /// The service window (needs a display, as under xvfb-run): it starts its services and shows
    /// the lines they write to their event log, and stops them when it closes. Mono keeps event
    /// logs in files, and raises their events, only when MONO_EVENTLOG_TYPE names a folder.
    /// </summary>
    public class ServiceFormTests
    {
        class ExampleService : ServiceBaseEx
        {
            public ExampleService() : base("Service Form Test", null) { }

            protected override void StartServiceInternal() { }

            protected override void StopServiceInternal() { }
        }

        // Each start makes a change that asks for a restart, as a configuration saved while the
        // service starts does; it stops asking after its third start.
        class ChangedWhileStartingService : ServiceBaseEx
        {
            public int StartCount;
            DateTime changeTime;

            public ChangedWhileStartingService() : base("Changed While Starting Test", null) { }

            protected override void StartServiceInternal()
            {
                StartCount++;
                System.Threading.Thread.Sleep(50);
                changeTime = DateTime.Now;
                System.Threading.Thread.Sleep(50);
            }

            protected override void StopServiceInternal() { }

            protected override bool CheckNeedsRestart(DateTime since)
            {
                return StartCount < 3 && changeTime > since;
            }
        }

        [Fact]
        public void ChangeMadeWhileTheServiceStartsRestartsIt()
        {
            var service = new ChangedWhileStartingService();
            service.StartService();
            var deadline = DateTime.Now.AddSeconds(10);
            while (service.StartCount < 3 && DateTime.Now < deadline)
                System.Threading.Thread.Sleep(100);
            service.StopService();

            Assert.Equal(3, service.StartCount);
        }

        [Fact]
        public void StartsServicesShowsTheirLogLinesAndStopsThemOnClose()
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));

            var service = new ExampleService();
            var form = new ServiceForm(new[] { service });
            var text = "";
            var deadline = DateTime.Now.AddSeconds(20);
            var timer = new Timer { Interval = 100 };

            timer.Tick += delegate
            {
                text = form.Controls.OfType<TextBox>().Single().Text;
                if (text.Contains("Successfully started service.") || DateTime.Now > deadline)
                {
                    timer.Stop();
                    form.Close();
                }
            };
            form.Shown += delegate { timer.Start(); };

            Application.Run(form);
            service.EventLog.Dispose();

            Assert.Contains("Service Form Test Information: Successfully started service.", text);
            Assert.False(service.IsRunning);
        }
    }
}
