/*
 * Sends log messages at Information level or above to one file per local calendar day in the logs
 * directory. Each logger from CreateLogger forwards to the provider's Write, which serialises all
 * writers on a single lock. Write opens a new file whenever the date changes. Files ending in .log
 * whose last write is over 14 days old are deleted at construction and at each file switch.
 */
using Microsoft.Extensions.Logging;

namespace VFXReviewWorker;

/// <summary>
/// Writes service logs to a daily worker_YYYYMMDD.log file in the logs directory, pruning .log files older than 14 days.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// Guards both the writer and the day it belongs to, so a file switch cannot interleave with a
    /// write.
    /// </summary>
    private readonly object _lock = new();
    private StreamWriter? _writer;
    private DateOnly _currentDay;

    public FileLoggerProvider()
    {
        Directory.CreateDirectory(WorkerOptions.LogsDir);
        Prune();
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    internal void Write(string category, LogLevel level, string message, Exception? ex)
    {
        lock (_lock)
        {
            var today = DateOnly.FromDateTime(DateTime.Now);
            // A new file is opened on the first write and whenever the date changes. Append mode
            // means a restart on the same day continues the existing file.
            if (_writer is null || today != _currentDay)
            {
                _writer?.Dispose();
                _currentDay = today;
                // AutoFlush pushes each line to disk immediately rather than waiting for disposal.
                _writer = new StreamWriter(Path.Combine(WorkerOptions.LogsDir, $"worker_{today:yyyyMMdd}.log"), append: true) { AutoFlush = true };
                Prune();
            }
            // The level is padded to five characters, and an exception, if any, goes on the
            // following lines.
            _writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level,-5}] {Shorten(category)}: {message}{(ex is null ? "" : $"\n{ex}")}");
        }
    }

    private static string Shorten(string category)
    {
        // Keeps only the last dotted segment, so "A.B.Worker" becomes "Worker".
        var dot = category.LastIndexOf('.');
        return dot >= 0 ? category[(dot + 1)..] : category;
    }

    private static void Prune()
    {
        try
        {
            var cutoff = DateTime.Now.AddDays(-14);
            foreach (var file in Directory.EnumerateFiles(WorkerOptions.LogsDir, "*.log"))
            {
                // Age is judged by last write time. Any error stops pruning silently and never
                // reaches logging.
                if (File.GetLastWriteTime(file) < cutoff) File.Delete(file);
            }
        }
        catch { /* best effort */ }
    }

    public void Dispose()
    {
        // After disposal, a later Write reopens a file, because a null writer triggers the open
        // path.
        lock (_lock) { _writer?.Dispose(); _writer = null; }
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Debug and Trace messages are dropped before formatting.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            provider.Write(category, logLevel, formatter(state, exception), exception);
        }
    }
}
