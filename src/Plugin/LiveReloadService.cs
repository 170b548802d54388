/*
 * Watches the project's .cs files and, after a short quiet period, runs a dotnet build of the
 * project on a background thread. If the build exits with code zero, it switches to the UI thread,
 * unloads the current user assembly and loads and activates the new one through the shared
 * ProjectLoader. Change events replace a single one-shot timer, and a lock keeps builds from
 * overlapping. Logging from background work is sent to the UI thread. Call StartWatching after
 * construction; Dispose stops the watcher and the pending timer.
 */
using Microsoft.Extensions.Logging;

namespace Rig.Plugin;

using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Eto;
using Rhino;
using Rig.Generation;

/// <summary>
/// Watches the user's C# source folder. When a CS file changes:
/// 1. Runs dotnet build in the background
/// 2. On success, tears down and reloads the assembly
/// </summary>
sealed class LiveReloadService : IDisposable
{
    private static readonly ILogger<LiveReloadService> Log = Rig.Logging.Log.For<LiveReloadService>();

    /// <summary>
    /// Built DLL in the bin output folder; its file name without extension also picks the .csproj,
    /// e.g. bin/Debug/net8.0/Foo.dll leads to Foo.csproj.
    /// </summary>
    private readonly string _assemblyPath;
    private readonly string _projectDirectory;
    private readonly RhinoDoc _doc;
    private readonly ProjectLoader _projectLoader; // To handle loading

    /// <summary>
    /// Null until StartWatching runs, and set back to null by Dispose.
    /// </summary>
    private FileSystemWatcher _sourceWatcher;
    /// <summary>
    /// Each qualifying event replaces this timer, so only the last event in a burst starts a build.
    /// </summary>
    private Timer _debounceTimer;
    /// <summary>
    /// Held for the whole build and reload, so a manual trigger and a timer-started build queue up
    /// instead of running two dotnet builds at once.
    /// </summary>
    private readonly object _buildLock = new();

    public LiveReloadService(string assemblyPath, string projectDirectory, RhinoDoc doc, ProjectLoader projectLoader)
    {
        _assemblyPath = assemblyPath;
        _projectDirectory = projectDirectory;
        _doc = doc;
        _projectLoader = projectLoader;
    }

    /// <summary>
    /// Returns null when loading fails, because ProjectLoader.Load logs the error and returns null.
    /// </summary>
    public Assembly LoadAssembly()
    {
        return _projectLoader.Load(_assemblyPath);
    }

    public void StartWatching()
    {
        // Repeated calls would otherwise create a second watcher and attach the handlers again.
        if (_sourceWatcher != null) return;

        // Only Changed and Created are subscribed below, so renamed and deleted .cs files never
        // start a build.
        _sourceWatcher = new FileSystemWatcher(_projectDirectory, "*.cs")
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.CreationTime,
            EnableRaisingEvents = true,
        };

        _sourceWatcher.Changed += OnSourceFileChanged;
        _sourceWatcher.Created += OnSourceFileChanged;

        Log.LogDebug("[LiveReload] Watching for source changes in: {Directory}", _projectDirectory);
    }

    /// <summary>
    /// Fire-and-forget; exceptions are caught and logged inside RunBuildAndReload.
    /// </summary>
    public void TriggerBuildAndReload()
    {
        _ = Task.Run(RunBuildAndReload);
    }

    public void Dispose()
    {
        if (_sourceWatcher != null)
        {
            // Events are switched off before the handlers are detached, so no new debounce timer
            // is created while the watcher is being torn down.
            _sourceWatcher.EnableRaisingEvents = false;
            _sourceWatcher.Changed -= OnSourceFileChanged;
            _sourceWatcher.Created -= OnSourceFileChanged;
            _sourceWatcher.Dispose();
            _sourceWatcher = null;
        }

        _debounceTimer?.Dispose();
        _debounceTimer = null;
    }

    /// <summary>
    /// Runs on a watcher thread. With '\' as separator, "C:\p\obj\Debug\x.cs" contains "\obj\" and
    /// is skipped, while "C:\p\objects.cs" is not.
    /// </summary>
    private void OnSourceFileChanged(object sender, FileSystemEventArgs e)
    {
        // Ignore bin and obj folders
        if (e.FullPath.Contains(Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar) ||
            e.FullPath.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar))
            return;

        // Debounce: wait for writes to settle
        _debounceTimer?.Dispose();
        // One-shot: due after 500 ms, with no period. Three saves 200 ms apart give one build, 500
        // ms after the last save.
        _debounceTimer = new Timer(_ =>
        {
            _ = Task.Run(RunBuildAndReload);
        }, null, 500, Timeout.Infinite);
    }

    // One build at a time, and a build that cannot run is reported rather than lost with its task.
    private void RunBuildAndReload()
    {
        lock (_buildLock)
        {
            try { BuildAndReload(); }
            catch (Exception ex) { RhinoApp.InvokeOnUiThread(() => Log.LogError(ex, "[LiveReload] Build could not run")); }
        }
    }


    /// <summary>
    /// Runs on a thread pool thread under _buildLock. It locates the .csproj, builds a single
    /// framework when one can be read, and reports errors or reloads on the UI thread.
    /// </summary>
    private void BuildAndReload()
    {
        RhinoApp.InvokeOnUiThread(() => Log.LogInformation("[LiveReload] Source change detected - building project..."));

        // Find the .csproj of the loaded project
        var projectName = Path.GetFileNameWithoutExtension(_assemblyPath);
        var csproj = Directory.GetFiles(_projectDirectory, projectName + ".csproj", SearchOption.TopDirectoryOnly);
        if (csproj.Length == 0)
        {
            RhinoApp.InvokeOnUiThread(() => Log.LogError("[LiveReload] No .csproj found in project directory."));
            return;
        }

        // Extract target framework to avoid building all frameworks
        var targetFramework = ProjectLoader.GetTargetFramework(_projectDirectory, projectName);

        // Build
        var psi = new ProcessStartInfo
        {
            FileName = "dotnet",
            ArgumentList = { "build", csproj[0], "--no-restore", "--no-dependencies" },
            WorkingDirectory = _projectDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // When no framework can be read, -f is left out and dotnet builds every framework.
        // --no-restore means packages must already be restored.
        if (targetFramework != null)
        {
            psi.ArgumentList.Add("-f");
            psi.ArgumentList.Add(targetFramework);
        }

        string stdout, stderr;
        int exitCode;
        using (var proc = Process.Start(psi))
        {
            // Both pipes are drained at the same time, before WaitForExit, so a full output buffer
            // cannot block the child process.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            var stderrTask = proc.StandardError.ReadToEndAsync();
            proc.WaitForExit();
            stdout = stdoutTask.Result;
            stderr = stderrTask.Result;
            exitCode = proc.ExitCode;
        }

        if (exitCode != 0)
        {
            RhinoApp.InvokeOnUiThread(() =>
            {
                Log.LogError("[LiveReload] Build FAILED:");
                // Splitting on '\n' leaves any '\r'; Trim removes it. Only lines containing ":
                // error " or ": warning " are logged; all other output is dropped.
                var lines = (stdout + "\n" + stderr).Split('\n');
                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    if (trimmed.Contains(": error ")) Log.LogError("  {Line}", trimmed);
                    else if (trimmed.Contains(": warning ")) Log.LogWarning("  {Line}", trimmed);
                }
            });
            // The assembly loaded before the build stays active.
            return;
        }

        // Build succeeded — reload on UI thread
        RhinoApp.InvokeOnUiThread(() =>
        {
            // Reload runs on the UI thread, outside RunBuildAndReload's catch, so its exceptions
            // are caught here.
            try
            {
                Log.LogInformation("[LiveReload] Build succeeded - reloading assembly...");
                Reload();
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "[LiveReload] Reload failed");
            }
        });
    }

    private void Reload()
    {
        Log.LogInformation("[LiveReload] Reloading assembly...");

        // Waits up to 3000 ms for the DLL to open for reading. On timeout, Unload has not run yet,
        // so the old assembly stays loaded.
        if (!ProjectLoader.WaitForFileReady(_assemblyPath, 3000))
        {
            Log.LogWarning("[LiveReload] Timed out waiting for assembly file to become available.");
            return;
        }

        // The old context is unloaded first. If Load then returns null, no user assembly is
        // loaded.
        _projectLoader.Unload();

        var assembly = _projectLoader.Load(_assemblyPath);
        if (assembly == null) return;

        // If activation fails, the new assembly stays loaded but the session keeps its previous
        // model.
        if (!_projectLoader.ActivateAssembly(assembly, _doc, isReload: true)) return;

        Log.LogInformation("[LiveReload] Reload complete.");
    }
}
