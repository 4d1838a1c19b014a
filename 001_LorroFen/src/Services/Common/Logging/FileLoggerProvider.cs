/*
 * Logging provider that appends entries to one file per day under the user's AppData folder.
 * CreateLogger caches one FileLogger per category, and each logger forwards enabled entries to the
 * provider's Write. Write formats the entry and, under one lock, compares it with the previous
 * entry. A run of identical entries becomes a single counter line, written when a different entry
 * arrives or on Dispose. The constructor deletes old log files, and every I/O failure is
 * swallowed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Microsoft.Extensions.Logging;

namespace LorroFen.Services.Common.Logging
{
    /// <summary>
    /// Провайдер Microsoft.Extensions.Logging, который складывает журнал в файлы на диск.
    /// Файлы по дням: %AppData%\LorroFen\logs\lorrofen-yyyyMMdd.log. История хранится две недели,
    /// повторяющиеся подряд записи схлопываются в строку-счётчик.
    /// </summary>
    public sealed class FileLoggerProvider : ILoggerProvider
    {
        /// <summary>
        /// Cutoff is now minus this many days: a file last written 15 days ago is deleted, one
        /// written 13 days ago is kept.
        /// </summary>
        private const int RetentionDays = 14;

        private readonly string _directory;
        private readonly LogLevel _minLevel;
        /// <summary>
        /// Serialises access to _lastEntry, _repeatCount and the file appends, so lines from
        /// different threads and categories are never interleaved.
        /// </summary>
        private readonly object _writeLock = new object();
        /// <summary>
        /// GetOrAdd returns the same logger instance for a category name that was requested before.
        /// </summary>
        private readonly ConcurrentDictionary<string, FileLogger> _loggers = new ConcurrentDictionary<string, FileLogger>();

        /// <summary>
        /// Previous entry text without its timestamp, paired with the number of identical entries
        /// dropped since it was written.
        /// </summary>
        private string _lastEntry;
        private int _repeatCount;

        public FileLoggerProvider(LogLevel minLevel = LogLevel.Information)
        {
            _directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LorroFen", "logs");
            _minLevel = minLevel;
            // Old logs are cleaned up only here, so a long Revit session does no further cleanup.
            CleanupOldLogs();
        }

        public ILogger CreateLogger(string categoryName)
        {
            return _loggers.GetOrAdd(categoryName, name => new FileLogger(this, name));
        }

        public void Dispose()
        {
            lock (_writeLock)
            {
                // Writes any pending repeat counter so it is not lost at shutdown.
                FlushRepeats();
            }

            _loggers.Clear();
        }

        private void Write(string categoryName, LogLevel level, string message, Exception exception)
        {
            if (level < _minLevel)
            {
                return;
            }

            try
            {
                // The category is trimmed to its last dot segment; for example,
                // "A.B.ExportService" becomes "ExportService".
                var entry = $"[{ShortLevel(level)}] [{Shorten(categoryName)}] {message}";
                if (exception != null)
                {
                    entry += Environment.NewLine + exception;
                }

                lock (_writeLock)
                {
                    // The timestamp is not part of the comparison, so the same message logged
                    // minutes apart counts as a repeat if no other entry came between.
                    if (entry == _lastEntry)
                    {
                        _repeatCount++;
                        return;
                    }

                    // The counter line is written before the new entry, so it sits directly under
                    // the entry it counts.
                    FlushRepeats();
                    _lastEntry = entry;
                    WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {entry}");
                }
            }
            catch
            {
                // журнал никогда не валит работу приложения
            }
        }

        private void FlushRepeats()
        {
            if (_repeatCount <= 0)
            {
                return;
            }

            var count = _repeatCount;
            _repeatCount = 0;
            // For example, one entry logged four times in a row produces that entry once, then
            // this line with 3.
            WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [INF] [Журнал] ↑ предыдущая запись повторилась ещё {count} раз(а)");
        }

        private void WriteLine(string line)
        {
            try
            {
                Directory.CreateDirectory(_directory);
                // The date is taken at every write, so a session that runs past midnight continues
                // in a new file. The directory is recreated if it was deleted.
                var path = Path.Combine(_directory, $"lorrofen-{DateTime.Now:yyyyMMdd}.log");
                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch
            {
                // журнал никогда не валит работу приложения
            }
        }

        private void CleanupOldLogs()
        {
            try
            {
                if (!Directory.Exists(_directory))
                {
                    return;
                }

                var cutoff = DateTime.Now.AddDays(-RetentionDays);
                foreach (var file in Directory.GetFiles(_directory, "lorrofen-*.log"))
                {
                    // Age is taken from the last write time, not from the date in the file name.
                    if (File.GetLastWriteTime(file) < cutoff)
                    {
                        File.Delete(file);
                    }
                }
            }
            catch
            {
                // подчистка не удалась — не страшно
            }
        }

        private static string ShortLevel(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Trace: return "TRC";
                case LogLevel.Debug: return "DBG";
                case LogLevel.Information: return "INF";
                case LogLevel.Warning: return "WRN";
                case LogLevel.Error: return "ERR";
                case LogLevel.Critical: return "CRT";
                default: return level.ToString().ToUpperInvariant();
            }
        }

        private static string Shorten(string category)
        {
            var index = category.LastIndexOf('.');
            // A name with no dot is returned whole; a name ending in a dot becomes empty.
            return index < 0 ? category : category.Substring(index + 1);
        }

        private sealed class FileLogger : ILogger
        {
            private readonly FileLoggerProvider _provider;
            private readonly string _categoryName;

            public FileLogger(FileLoggerProvider provider, string categoryName)
            {
                _provider = provider;
                _categoryName = categoryName;
            }

            public IDisposable BeginScope<TState>(TState state)
            {
                return null;
            }

            public bool IsEnabled(LogLevel logLevel)
            {
                // Uses the same threshold as Write, so Log skips calling the formatter for
                // filtered levels.
                return logLevel >= _provider._minLevel;
            }

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (!IsEnabled(logLevel))
                {
                    return;
                }

                // The exception is passed separately as well, and Write appends its ToString on a
                // new line.
                _provider.Write(_categoryName, logLevel, formatter(state, exception), exception);
            }
        }
    }
}
