using System;
using Microsoft.Extensions.Logging;
using Rhino;

namespace Rig.Logging;

/// <summary>
/// Central logging entry point for the inner Rig plugin.
/// Defaults to a Rhino-aware logger provider so diagnostics are visible out of the box;
/// the shell can replace the configuration via <see cref="Configure"/>.
/// </summary>
public static class Log
{
    private static readonly FileLogSink _fileSink = new FileLogSink();
    /// <summary>
    /// Built at type initialization so For and ForCategory work before Configure or UseFactory
    /// runs.
    /// </summary>
    private static ILoggerFactory _factory = CreateDefaultFactory();
    private static bool _ownsFactory = true;

    public static string LogFilePath => _fileSink.FilePath;

    private static ILoggerFactory CreateDefaultFactory(Action<ILoggingBuilder> configure = null)
    {
        return LoggerFactory.Create(builder =>
        {
            builder.SetMinimumLevel(LogLevel.Trace); // RigLoggerProvider.MinimumLevel filters
            builder.AddProvider(new RigLoggerProvider(msg =>
            {
                Console.WriteLine(msg);
                // A failing Rhino write is swallowed so the console and the file still receive the
                // message.
                try
                {
                    RhinoApp.WriteLine(msg);
                }
                catch
                {
                }
                _fileSink.Write(msg);
            }));
            configure?.Invoke(builder);
        });
    }

    /// <summary>Replaces the factory wholesale.</summary>
    internal static void UseFactory(ILoggerFactory factory)
    {
        // Only a factory this class created is disposed; one passed in stays with its owner.
        if (_ownsFactory)
            _factory.Dispose();
        _factory = factory;
        _ownsFactory = false;
    }

    /// <summary>
    /// Reconfigures logging: replaces the built-in default.
    /// </summary>
    internal static void Configure(Action<ILoggingBuilder> configure)
    {
        if (_ownsFactory)
            _factory.Dispose();
        _factory = CreateDefaultFactory(configure);
        _ownsFactory = true;
    }

    /// <summary>
    /// Loggers bind to the factory current at the call; a later swap does not rebind them.
    /// </summary>
    public static ILogger<T> For<T>() => _factory.CreateLogger<T>();

    internal static ILogger ForCategory(string categoryName)
        => _factory.CreateLogger(categoryName);
}
