/*
 * Named trace source with a settable level and attachable listeners, which traces exceptions,
 * warnings and formatted messages and reports whether tracing is enabled.
 */
using System;

namespace Evdevo.BrisaRa
{
    public interface ITraceSource
    {
        string Name { get; }
        bool IsTracingEnabled();
        void SetLevel(int level);
        void AddListener(Object listener);
        void TraceException(Exception exception);
        void TraceWarning(string format, params Object[] args);
        void TraceMessage(string format, params Object[] args);
    }
}
