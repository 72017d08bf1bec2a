/*
 * Builds System.Diagnostics trace sources whose only listener forwards every event to the
 * program's Log. The source level is fixed when the source is created. Turning trace logging on or
 * off afterwards does not change sources that already exist.
 */
using System.Diagnostics;

namespace Shared.Debug
{
    /// <summary>
    /// Creates trace sources (as JsonRpc takes) whose events go to <see cref="Log"/>.
    /// </summary>
    public static class LogTraceSourceCreator
    {
        /// <summary>
        /// Warnings and errors always pass; every event passes while trace logging is on.
        /// </summary>
        public static TraceSource CreateDefaultTraceSource(string name)
        {
            var traceSource = new TraceSource(name, Log.IsTraceEnabled ? SourceLevels.All : SourceLevels.Warning);
            // Clearing first removes the default listener a new TraceSource gets, so events are
            // not also written to debug output.
            traceSource.Listeners.Clear();
            traceSource.Listeners.Add(new LogTraceListener(name));
            return traceSource;
        }

        private class LogTraceListener : TraceListener
        {
            public LogTraceListener(string name) : base(name)
            {
            }

            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
            {
                var line = $"[{source}] {message}";
                // For example, Critical and Error go to Log.Error, Information goes to Log.Debug,
                // and Verbose and the activity types fall through to Log.Trace.
                switch (eventType)
                {
                    case TraceEventType.Critical:
                    case TraceEventType.Error:
                        Log.Error(line);
                        break;
                    case TraceEventType.Warning:
                        Log.Warn(line);
                        break;
                    case TraceEventType.Information:
                        Log.Debug(line);
                        break;
                    default:
                        Log.Trace(line);
                        break;
                }
            }

            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
            {
                // With args null the format text is logged verbatim, so any braces in it are not
                // parsed.
                TraceEvent(eventCache, source, eventType, id, args == null ? format : string.Format(format, args));
            }

            /// <summary>
            /// Text written outside a trace event carries the listener's name, which is the source
            /// name it was created with.
            /// </summary>
            public override void Write(string message) => Log.Trace($"[{Name}] {message}");

            public override void WriteLine(string message) => Write(message);
        }
    }
}
