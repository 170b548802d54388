/*
 * Implements a minimal ILogger that formats each enabled entry as one line with a three-letter
 * level tag and local time, then hands it to a sink delegate. The threshold is read through a
 * callback on every call, so changing it affects existing loggers at once. BeginScope returns
 * null.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Rig.Logging;

/// <summary>
/// Logger that tags each entry with its level and a timestamp and passes the line to its sink.
/// Also see <see cref="ILogger"/>.
/// </summary>
internal sealed class RigLogger : ILogger
{
    private readonly Action<string> _sink;
    private readonly Func<LogLevel> _getMinimumLevel;

    public RigLogger(Action<string> sink, Func<LogLevel> getMinimumLevel)
    {
        _sink = sink;
        _getMinimumLevel = getMinimumLevel;
    }

    public IDisposable BeginScope<TState>(TState state) => null;

    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= _getMinimumLevel();

    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception exception,
        Func<TState, Exception, string> formatter)
    {
        if (!IsEnabled(logLevel))
            return;

        var message = formatter != null ? formatter(state, exception) : state?.ToString() ?? string.Empty;
        if (exception != null)
            message = string.IsNullOrEmpty(message) ? exception.ToString() : $"{message}: {exception}";

        // The tag is found by the enum's numeric value, so Warning (3) maps to WRN; None never
        // gets here because IsEnabled rejects it.
        var tag = LevelTags[(int)logLevel];
        var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        _sink($"[Rig {tag} {timestamp}] {message}");
    }

    private static readonly string[] LevelTags = {"TRC", "DBG", "INF", "WRN", "ERR", "CRT", "---"};
}
