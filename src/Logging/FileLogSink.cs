/*
 * Appends log lines to a per-day file and, when a sink is created, deletes log files not written
 * for two weeks. One static lock serializes writes from every instance, and each write opens,
 * appends and closes the file, letting other processes read it meanwhile.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace Rig.Logging;

/// <summary>
/// Writes inner-plugin log lines to one daily file under Rig's LocalApplicationData directory.
/// </summary>
internal sealed class FileLogSink
{
    private static readonly object Gate = new object();

    private readonly string _path;
    /// <summary>
    /// Set by the first failed write; after that, this sink drops every message instead of
    /// retrying.
    /// </summary>
    private bool _failed;

    public FileLogSink() : this(DefaultPath())
    {
    }

    public FileLogSink(string path)
    {
        _path = path;
        PruneOldLogs();
    }

    public string FilePath => _path;

    private static string DefaultPath()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Rig",
            "logs");
        // The date is fixed when the path is built, so a sink created before midnight keeps
        // writing to that day's file.
        return Path.Combine(folder, $"rig-{DateTime.Now:yyyyMMdd}.log");
    }

    public void Write(string message)
    {
        if (_failed) return;
        try
        {
            lock (Gate)
            {
                var directory = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                using var stream = new FileStream(
                    _path,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.ReadWrite);
                using var writer = new StreamWriter(stream);
                writer.WriteLine(message);
            }
        }
        catch
        {
            _failed = true;
        }
    }

    private void PruneOldLogs()
    {
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                return;

            var cutoff = DateTime.Now.AddDays(-14);
            // Age is judged by last write time, not by the date in the name, and any error
            // silently ends the whole pass.
            foreach (var file in Directory.GetFiles(directory, "rig-*.log"))
            {
                if (File.GetLastWriteTime(file) < cutoff)
                    File.Delete(file);
            }
        }
        catch
        {
        }
    }
}
