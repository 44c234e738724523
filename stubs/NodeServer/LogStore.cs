// Part of the trading-server stand-in, see Program.cs.
using Lanrafen.Model.Node;

namespace NodeServer;

/// <summary>
/// The stand-in's own log, kept in memory so the dashboard can list and show it: "info" holds every
/// line, "error" only warnings and worse.
/// </summary>
public class LogStore : ILoggerProvider
{
    private const int MaxLines = 5000;
    private readonly List<(LogLevel Level, LogLine Line)> _lines = [];

    public ILogger CreateLogger(string categoryName) => new StoreLogger(this, categoryName);

    public LogLine[] Read(bool info)
    {
        lock (_lines) return _lines.Where(x => info || x.Level >= LogLevel.Warning).Select(x => x.Line).ToArray();
    }

    private void Add(LogLevel level, string category, string message, Exception error)
    {
        var line = new LogLine(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"), $"[{level}] {category}: {message}");
        if (error != null) line.Append(error.ToString());
        lock (_lines)
        {
            _lines.Add((level, line));
            if (_lines.Count > MaxLines) _lines.RemoveAt(0);
        }
    }

    public void Dispose() { }

    private class StoreLogger(LogStore store, string category) : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            => store.Add(logLevel, category, formatter(state, exception), exception);
    }
}
