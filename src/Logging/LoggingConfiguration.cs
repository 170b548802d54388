using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Rhino;
using System.Diagnostics;

namespace Rig.Logging;

/// <summary>
/// Holds a logger composition, built up through <see cref="LoggingConfigurationExtensions"/>.
/// </summary>
public sealed class LoggingConfiguration
{
    /// <summary>
    /// Kept in the order the helpers were called.
    /// </summary>
    internal List<Action<ILoggingBuilder>> ConfigureActions { get; } = new List<Action<ILoggingBuilder>>();

    /// <summary>
    /// Null until SetMinimumLevel is called. A later call overwrites an earlier one.
    /// </summary>
    internal LogLevel? MinimumLevel { get; private set; }

    public LoggingConfiguration SetMinimumLevel(LogLevel level)
    {
        MinimumLevel = level;
        return this;
    }

    internal LoggingConfiguration Add(Action<ILoggingBuilder> configure)
    {
        ConfigureActions.Add(configure);
        return this;
    }

    internal LoggingConfiguration AddProvider(ILoggerProvider provider)
    {
        // The same provider instance is captured and added each time this action runs.
        ConfigureActions.Add(builder => builder.AddProvider(provider));
        return this;
    }
}

/// <summary>
/// Fluent helpers that stack logging sinks onto a <see cref="LoggingConfiguration"/>. Each adds a
/// <see cref="RigLoggerProvider"/> targeting a different output.
/// </summary>
public static class LoggingConfigurationExtensions
{
    /// <summary>Logs to the Rhino command line (<see cref="RhinoApp.WriteLine"/>) and the system console.</summary>
    public static LoggingConfiguration AddRhinoLogger(this LoggingConfiguration logging)
    {
        logging.AddProvider(new RigLoggerProvider(
            msg =>
            {
                // Console goes first so it still gets the line when RhinoApp.WriteLine throws.
                Console.WriteLine(msg);
                try
                {
                    RhinoApp.WriteLine(msg);
                }
                catch
                {
                    // Rhino output may be unavailable (e.g. headless tests)
                }
            }));
        return logging;
    }

    /// <summary>Logs to <see cref="Trace"/> (the Visual Studio / debugger output window).</summary>
    public static LoggingConfiguration AddTraceLogger(this LoggingConfiguration logging)
    {
        logging.AddProvider(new RigLoggerProvider(msg => Trace.WriteLine(msg)));
        return logging;
    }

    /// <summary>Logs to the daily file sink under Rig's LocalApplicationData directory.</summary>
    public static LoggingConfiguration AddFileLogger(this LoggingConfiguration logging)
    {
        // Built here, so old-log pruning runs and the file's date is fixed when this method is
        // called.
        var sink = new FileLogSink();
        logging.AddProvider(new RigLoggerProvider(sink.Write));
        return logging;
    }
}
