namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>The application's own log, written through the FileLoggerWriter that the start sets.</summary>
public static class ApplicationLog
{
    private static FileLoggerWriter? _writer;

    public static void Initialize(FileLoggerWriter writer) => _writer = writer;

    public static void WriteInfo(object entry) => Write("INFO", entry.ToString()!);

    /// <summary>
    /// Uses string.Format, so a literal brace in the format has to be doubled or the call throws
    /// FormatException.
    /// </summary>
    public static void WriteInfo(string format, params object[] args) => Write("INFO", string.Format(format, args));

    public static void WriteError(Exception exception) => Write("ERROR", exception.ToString());

    /// <summary>
    /// Before Initialize, entries are dropped without notice.
    /// </summary>
    private static void Write(string level, string message) => _writer?.Write(level, message);
}
