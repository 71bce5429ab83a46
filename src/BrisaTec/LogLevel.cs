namespace BrisaTec
{
    /// <summary>
    /// Ordered from most to least severe; a level includes everything above it.
    /// IncomingMessages is the most verbose level, at which message traffic itself is logged.
    /// </summary>
    public enum LogLevel
    {
        None = 0,
        Error,
        Warning,
        Info,
        IncomingMessages,
    }
}
