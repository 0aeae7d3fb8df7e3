using System;
using System.Diagnostics;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// ITraceSource over System.Diagnostics.TraceSource, so sources and listeners can also be set in
    /// the application's configuration file. The level is a SourceLevels value, -1 being All.
    /// </summary>
    public class DiagnosticsTraceSource : ITraceSource
    {
        readonly TraceSource traceSource;

        public DiagnosticsTraceSource(string name)
        {
            this.traceSource = new TraceSource(name.AssertArgumentNonNull());
        }

        public string Name
        {
            get { return this.traceSource.Name; }
        }

        public bool IsTracingEnabled()
        {
            return this.traceSource.Switch.Level != SourceLevels.Off;
        }

        public void SetLevel(int level)
        {
            this.traceSource.Switch.Level = (SourceLevels)level;
        }

        public void AddListener(object listener)
        {
            this.traceSource.Listeners.Add((TraceListener)listener);
        }

        public void TraceException(Exception exception)
        {
            this.traceSource.TraceEvent(TraceEventType.Error, 0, "{0}", exception);
        }

        public void TraceWarning(string format, params object[] args)
        {
            this.traceSource.TraceEvent(TraceEventType.Warning, 0, format, args);
        }

        public void TraceMessage(string format, params object[] args)
        {
            this.traceSource.TraceEvent(TraceEventType.Information, 0, format, args);
        }
    }
}
