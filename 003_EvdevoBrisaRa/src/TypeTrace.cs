using System;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// A trace source per type, named after the type and made by the toolkit on first use.
    /// </summary>
    public static class TypeTrace<T>
    {
        static readonly Lazy<ITraceSource> source = new Lazy<ITraceSource>(() => Toolkit.Instance.CreateTraceSource(typeof(T).Name));

        public static ITraceSource Source
        {
            get { return source.Value; }
        }

        public static void TraceException(Exception exception)
        {
            Source.TraceException(exception);
        }

        public static void TraceWarning(string format, params object[] args)
        {
            Source.TraceWarning(format, args);
        }

        public static void TraceMessage(string format, params object[] args)
        {
            Source.TraceMessage(format, args);
        }
    }
}
