namespace Shared.Debug
{
    /// <summary>
    /// Ordered from the most to the least verbose; a level writes itself and every level above it.
    /// </summary>
    public enum LogLevel
    {
        Dump,
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
