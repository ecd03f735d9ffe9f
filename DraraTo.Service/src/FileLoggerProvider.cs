/*
 * Writes Information-level and higher log entries as timestamped lines to service.log, rolling the
 * file aside past about 2 MB. Each logger holds its provider and sends formatted lines through the
 * provider's shared locked Write, so every category appends to one file.
 */
using Microsoft.Extensions.Logging;

namespace DraraTo.Service
{
    /// <summary>Minimal rolling file logger for the service.</summary>
    public sealed class FileLoggerProvider : ILoggerProvider
    {
        private readonly string _path;
        /// <summary>
        /// Serializes writes from all loggers, so the size check, rename and append act as one
        /// step.
        /// </summary>
        private readonly object _gate = new();

        public FileLoggerProvider(string directory)
            => _path = Path.Combine(directory, "service.log");

        public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

        public void Dispose()
        {
        }

        private void Write(string line)
        {
            lock (_gate)
            {
                // IO failures drop the line silently, so logging does not throw into the caller.
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                    // Past 2,000,000 bytes the file becomes service.log.old, replacing any earlier
                    // one, so one older generation is kept.
                    if (File.Exists(_path) && new FileInfo(_path).Length > 2_000_000)
                        File.Move(_path, _path + ".old", overwrite: true);
                    File.AppendAllText(_path, line + Environment.NewLine);
                }
                catch (IOException) { }
            }
        }

        private sealed class FileLogger(FileLoggerProvider owner, string category) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            /// <summary>
            /// Trace and Debug entries are discarded.
            /// </summary>
            public bool IsEnabled(LogLevel level) => level >= LogLevel.Information;

            public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex,
                Func<TState, Exception?, string> formatter)
            {
                if (!IsEnabled(level)) return;
                // Only the last segment of the category is kept, so
                // "DraraTo.Service.ServiceAgent" is written as "ServiceAgent".
                owner.Write($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {category.Split('.')[^1]}: {formatter(state, ex)}{(ex == null ? "" : " " + ex.Message)}");
            }
        }
    }
}
