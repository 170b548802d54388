using Microsoft.Extensions.DependencyInjection;
using Rhino;
using Rig;
using Rig.Plugin;
using Xunit;

// Rig keeps static state (Rhino's document events, the log factory, the registration scope), as the plug-in does in Rhino.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rig.Tests;

internal static class TestSupport
{
    public static string RepoRoot { get; } = FindRepoRoot();

    public static string SampleDirectory => Path.Combine(RepoRoot, "examples", "Sample");

    public static string SampleDll => Path.Combine(SampleDirectory, "bin", "Debug", "net10.0", "Sample.dll");

    /// <summary>Activates a model defined by a test, as ProjectLoader.ActivateAssembly does with a user's.</summary>
    public static IServiceProvider Activate(this RigSession session, Model model, RhinoDoc doc, string jsonPath = null, bool isReload = false)
    {
        var (services, rootType, controlsType) = model.Initialize(doc);
        services.GetRequiredService<SignalStore>().Load(jsonPath);
        session.Activate(model, services, rootType, controlsType, doc, isReload);
        return services;
    }

    /// <summary>Runs the UI work queued for Rhino's loop until the condition holds.</summary>
    public static void Until(Func<bool> condition, int timeoutMs = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            RhinoApp.Wait();
            Thread.Sleep(20);
        }
    }

    /// <summary>What the action wrote to Rhino's command line.</summary>
    public static string[] CommandLine(Action action)
    {
        RhinoApp.CommandWindowCaptureEnabled = true;
        RhinoApp.CapturedCommandWindowStrings(true);
        try
        {
            action();
            return RhinoApp.CapturedCommandWindowStrings(true);
        }
        finally
        {
            RhinoApp.CommandWindowCaptureEnabled = false;
        }
    }

    public static string TempDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "rig-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    private static string FindRepoRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Rig.slnx")))
            dir = Path.GetDirectoryName(dir);
        return dir;
    }
}
