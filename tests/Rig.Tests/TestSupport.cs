using Microsoft.Extensions.DependencyInjection;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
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
        // Values are loaded before the session activates, so the first build already sees them.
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
            // The check comes before the wait, so an unmet condition fails with "timed out"
            // instead of looping forever.
            Assert.True(DateTime.UtcNow < end, "timed out");
            // Wait runs the queued UI work; the 20 ms sleep keeps the polling from spinning.
            RhinoApp.Wait();
            Thread.Sleep(20);
        }
    }

    /// <summary>What the action wrote to Rhino's command line.</summary>
    public static string[] CommandLine(Action action)
    {
        RhinoApp.CommandWindowCaptureEnabled = true;
        // Reading with clear set discards anything captured before the action.
        RhinoApp.CapturedCommandWindowStrings(true);
        try
        {
            action();
            return RhinoApp.CapturedCommandWindowStrings(true);
        }
        finally
        {
            // Capture is switched off even when the action throws.
            RhinoApp.CommandWindowCaptureEnabled = false;
        }
    }

    /// <summary>A named object and an entry in each of the tables that Document.cs exposes.</summary>
    public static RhinoDoc DocumentWithEveryKindOfName()
    {
        var doc = RhinoDoc.CreateHeadless(null);
        doc.Objects.Add(new Point(Point3d.Origin), new ObjectAttributes { Name = "gate post" }, null, false);
        doc.Layers.Add(new Layer { Name = "walls" });
        doc.Materials.Add(new Material { Name = "oak" });
        doc.InstanceDefinitions.Add(new InstanceDefinition { Name = "chair" });
        doc.NamedViews.Add(new ViewInfo { Name = "front" });
        doc.NamedConstructionPlanes.Add(new ConstructionPlane { Name = "tilted" });
        doc.Groups.Add(new Group { Name = "posts" });
        doc.DimStyles.Add(new DimensionStyle { Name = "metric" });
        doc.Linetypes.Add(new Linetype { Name = "dashed" });
        doc.HatchPatterns.Add(new HatchPattern { Name = "grid" });
        doc.Views.AddPageView("sheet 1");
        doc.Strings.SetString("client", "Acme");
        return doc;
    }

    public static string TempDirectory()
    {
        // Each call gets its own directory under rig-tests; the caller deletes it.
        var path = Path.Combine(Path.GetTempPath(), "rig-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    private static string FindRepoRoot()
    {
        var dir = AppContext.BaseDirectory;
        // The search walks up from the test output directory to the first directory holding
        // Rig.slnx.
        while (!File.Exists(Path.Combine(dir, "Rig.slnx")))
            dir = Path.GetDirectoryName(dir);
        return dir;
    }
}
