/*
 * Checks Rig's logging. It covers the provider's tagged, timestamped line format, its static
 * minimum level (which loggers already created also follow), the file sink's appending and
 * pruning, and how a model's Configure sets the level and sinks through ModelBuilder.Logging.
 * RigLoggerProvider.MinimumLevel is process-wide state, so each test that changes it saves it
 * first and restores it in a finally block. The module initializer runs RigPlugIn's static
 * constructor before any test, so the plug-in's logger does not depend on test order.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Rhino;
using Rig.Logging;
using Rig.Plugin;
using Xunit;

namespace Rig.Tests;

// A model that sets its own logging.
public sealed class WarningsOnlyModel : Model
{
    /// <summary>
    /// Raises the minimum level to Warning and adds the command-line, trace and file sinks.
    /// ModelLogging_SetsLevelAndSinks checks each of them.
    /// </summary>
    protected override void Configure(ModelBuilder builder)
    {
        builder.Root<TestBeam>();
        builder.Logging.SetMinimumLevel(LogLevel.Warning).AddRhinoLogger().AddTraceLogger().AddFileLogger();
    }
}

public class LoggingTests
{
#pragma warning disable CA2255
    // As in Rhino, the plug-in's static logger is made before any model sets the logging
    // (otherwise it would depend on which test first touches RigPlugIn).
    [ModuleInitializer]
    internal static void MakeRigPlugInLoggerFirst() => RuntimeHelpers.RunClassConstructor(typeof(RigPlugIn).TypeHandle);
#pragma warning restore CA2255

    /// <summary>
    /// Drops the "[Rig TAG time] " prefix by taking everything from two characters after the first
    /// closing bracket. For "[Rig INF 10:00:00.000] hi" it returns "hi".
    /// </summary>
    private static string Message(string line) => line[(line.IndexOf(']') + 2)..];

    /// <summary>
    /// FileShare.ReadWrite lets the log be read while another writer may still hold it open.
    /// </summary>
    private static string ReadShared(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    [Fact]
    public void RigPlugIn_LogsItsStartToTheCommandLine()
    {
        // Both the level and the culture are global, so they are captured here and restored in the
        // finally block.
        var (level, culture) = (RigLoggerProvider.MinimumLevel, CultureInfo.CurrentCulture);
        RigLoggerProvider.MinimumLevel = LogLevel.Information;
        // The invariant culture fixes how the expected start-up messages are formatted.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            // Constructing the plug-in writes its start-up lines, which CommandLine captures.
            var lines = TestSupport.CommandLine(() => new RigPlugIn()).Select(Message).ToArray();
            Assert.Contains("Rig plugin loading. Log file: " + Log.LogFilePath, lines);
            Assert.Contains("This is an Alpha version of Rig that will stop working on 31-Dec-2026.", lines);
        }
        finally
        {
            (RigLoggerProvider.MinimumLevel, CultureInfo.CurrentCulture) = (level, culture);
        }
    }

    [Fact]
    public void RigLogger_WritesTaggedTimestampedLines()
    {
        var saved = RigLoggerProvider.MinimumLevel;
        var lines = new List<string>();
        // A provider given lines.Add as its sink appends each formatted line to the list, so the
        // test sees exactly what would be written.
        var log = new RigLoggerProvider(lines.Add).CreateLogger("test");
        try
        {
            RigLoggerProvider.MinimumLevel = LogLevel.Trace;
            // Walks the six levels from Trace to Critical in order, which matches the order of the
            // tags checked below.
            for (var level = LogLevel.Trace; level <= LogLevel.Critical; level++)
                log.Log(level, "hello");
            // An exception follows the message after a colon. With an empty message only the
            // exception's text remains, as the seventh and eighth captured entries show.
            log.LogError(new InvalidOperationException("boom"), "failed");
            log.LogError(new InvalidOperationException("boom"), "");

            string[] tags = ["TRC", "DBG", "INF", "WRN", "ERR", "CRT"];
            for (var i = 0; i < tags.Length; i++)
                Assert.Matches($@"^\[Rig {tags[i]} \d\d:\d\d:\d\d\.\d{{3}}\] hello$", lines[i]);
            Assert.Equal("failed: System.InvalidOperationException: boom", Message(lines[6]));
            Assert.Equal("System.InvalidOperationException: boom", Message(lines[7]));
        }
        finally
        {
            RigLoggerProvider.MinimumLevel = saved;
        }
    }

    [Fact]
    public void RigLogger_FollowsTheProvidersMinimumLevel()
    {
        var saved = RigLoggerProvider.MinimumLevel;
        var lines = new List<string>();
        var log = new RigLoggerProvider(lines.Add).CreateLogger("test");
        try
        {
            RigLoggerProvider.MinimumLevel = LogLevel.Warning;
            log.LogInformation("info");
            log.LogWarning("warning");
            RigLoggerProvider.MinimumLevel = LogLevel.Debug; // loggers already made follow it
            log.LogDebug("debug");
            // LogLevel.None is never written, even with the minimum at Debug. Setting the minimum
            // to None also silences Critical, so only "warning" and "debug" remain.
            log.Log(LogLevel.None, "none");
            RigLoggerProvider.MinimumLevel = LogLevel.None;
            log.LogCritical("critical");

            Assert.Equal(["warning", "debug"], lines.Select(Message));
        }
        finally
        {
            RigLoggerProvider.MinimumLevel = saved;
        }
    }

    [Fact]
    public void FileLogSink_AppendsAndPrunesRigLogsOlderThan14Days()
    {
        var dir = TestSupport.TempDirectory();
        // Writes one line to a file in the temporary directory and moves its last write time back
        // by the given number of days.
        string Aged(string name, int daysOld)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, "earlier\n");
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
            return path;
        }
        // The date-like parts of these names run opposite to the files' ages. So the assertions
        // show that pruning goes by last write time, only removes files named rig-*, and spares
        // files younger than 14 days.
        var old = Aged("rig-20990101.log", 15);
        var recent = Aged("rig-20000101.log", 13);
        var other = Aged("other.log", 30);
        var path = Aged("rig-today.log", 0);

        // Writing through the sink prunes the directory and appends to the existing file rather
        // than replacing it, so the earlier line stays first.
        var sink = new FileLogSink(path);
        sink.Write("a");
        sink.Write("b");

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
        Assert.True(File.Exists(other));
        Assert.Equal(["earlier", "a", "b"], File.ReadAllLines(path));
    }

    [Fact]
    public void ModelLogging_SetsLevelAndSinks()
    {
        var saved = RigLoggerProvider.MinimumLevel;
        var trace = new StringWriter();
        var listener = new TextWriterTraceListener(trace);
        // The listener collects what the trace sink writes, so the test can check that sink
        // separately.
        Trace.Listeners.Add(listener);
        var session = new RigSession { DefaultOutputMode = null };
        var doc = RhinoDoc.CreateHeadless(null);
        // A fresh id keeps lines written by other tests to the shared command line and log file
        // from matching.
        var id = Guid.NewGuid().ToString("N");
        try
        {
            // Activating the model runs its Configure, which is what sets the static minimum level
            // to Warning, as asserted below.
            var log = session.Activate(new WarningsOnlyModel(), doc).GetRequiredService<ILogger<LoggingTests>>();
            var lines = TestSupport.CommandLine(() =>
            {
                log.LogInformation("info {Id}", id);
                log.LogWarning("warning {Id}", id);
            });

            Assert.Equal(LogLevel.Warning, RigLoggerProvider.MinimumLevel);
            Assert.Contains("warning " + id, lines.Select(Message));
            Assert.DoesNotContain(lines, l => l.Contains("info " + id));
            listener.Flush();
            Assert.Contains("] warning " + id, trace.ToString());
            Assert.DoesNotContain("info " + id, trace.ToString());
            // The file sink writes to a daily file named rig-yyyyMMdd.log in the directory of
            // Log.LogFilePath.
            var file = Path.Combine(Path.GetDirectoryName(Log.LogFilePath), $"rig-{DateTime.Now:yyyyMMdd}.log");
            Assert.Contains("] warning " + id, ReadShared(file));
        }
        finally
        {
            Trace.Listeners.Remove(listener);
            new TestModel().Initialize(doc); // Rig's later loggers back at the tests' usual level and sink
            RigLoggerProvider.MinimumLevel = saved;
        }
    }
}
