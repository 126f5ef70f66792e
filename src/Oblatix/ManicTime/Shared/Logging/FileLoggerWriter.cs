using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Appends log lines to server.log in the logs folder; as a logger provider it also takes the
/// framework's log entries.
/// </summary>
public sealed class FileLoggerWriter : ILoggerProvider
{
    /// <summary>
    /// A static lock, so every instance in this process appends one line at a time.
    /// </summary>
    private static readonly object SyncRoot = new();

    public FileLoggerWriter(string logsDir)
    {
        FilePath = Path.Combine(logsDir, "server.log");
    }

    public string FilePath { get; }

    public void Write(string level, string message)
    {
        lock (SyncRoot)
        {
            // Recreates the folder on each write, so a deleted logs folder comes back.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Stamped with local time, not UTC.
            File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
        }
    }

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

    /// <summary>
    /// Nothing to release, since each write opens and closes the file.
    /// </summary>
    public void Dispose()
    {
    }

    private sealed class Logger(FileLoggerWriter writer, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Debug and Trace entries are dropped.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
                writer.Write(logLevel.ToString().ToUpperInvariant(), category + ": " + formatter(state, exception) + (exception == null ? "" : Environment.NewLine + exception));
        }
    }
}
