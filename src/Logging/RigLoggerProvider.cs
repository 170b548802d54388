using System;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Rig.Logging;

/// <summary>
/// Produces <see cref="RigLogger"/> instances for the factory that <see cref="Log"/> builds.
/// This owns the minimum-level policy; raising <see cref="MinimumLevel"/> filters every logger's output at once.
/// </summary>
internal sealed class RigLoggerProvider : ILoggerProvider
{
    private Action<string> _sink;

    /// <summary>Minimum level emitted by every logger this provider creates. Default: Information.</summary>
    public static LogLevel MinimumLevel { get; set; } = LogLevel.Information;

    public RigLoggerProvider(Action<string> sink)
    {
        _sink = sink;
    }

    public ILogger CreateLogger(string categoryName) => new RigLogger(_sink, () => MinimumLevel);

    /// <summary>
    /// Nothing to release here, since the sink delegate is not owned.
    /// </summary>
    public void Dispose()
    {
    }
}
