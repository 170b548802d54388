/*
 * Tests that drive the Rig plug-in inside a headless Rhino: loading at startup, rebuilding on idle
 * after a document edit, writing files beside a saved document, and the four Rig commands run
 * through RhinoApp.RunScript. The static constructor creates the command objects once, so every
 * test can reach them by name. Each test activates a TestModel on a document through
 * TestSupport.Activate and calls Release in a finally block. That way a failed assertion still
 * leaves the shared session with no default output mode and no preview for the next test.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rig.Commands;
using Rig.Logging;
using Rig.Plugin;
using Rig.Rendering;
using Xunit;

namespace Rig.Tests;

public class PlugInTests
{
    // Constructed once, as the host does after OnLoad: a Command registers itself by EnglishName.
    static PlugInTests()
    {
        // Without these four objects, RunScript could not find RigOutput, RigLogLevel, RigRebuild
        // or RigReload, and every command test would fail.
        _ = new RigOutputCommand();
        _ = new RigLogLevelCommand();
        _ = new RigRebuildCommand();
        _ = new RigReloadCommand();
    }

    private static void Release(RigSession session, RhinoDoc doc)
    {
        session.DefaultOutputMode = null;
        session.DisablePreview(doc);
    }

    [Fact]
    public void PlugIn_StartsAndRebuildsTheModelOnceOnIdleAfterAnObjectIsReplaced()
    {
        RigPlugIn plugin = null;
        // The plug-in is built inside CommandLine so that the lines it writes while starting, such
        // as the log file path, are captured and can be checked.
        var start = TestSupport.CommandLine(() => plugin = new RigPlugIn());
        var error = "";
        Assert.Equal(PlugInLoadTime.AtStartup, plugin.LoadTime);
        Assert.Equal(LoadReturnCode.Success, plugin.OnLoad(ref error));
        Assert.Contains(start, l => l.Contains(Log.LogFilePath));
        Assert.Contains(start, l => l.Contains("31-Dec-2026"));

        var doc = RhinoDoc.CreateHeadless(null);
        var model = new TestModel();
        try
        {
            plugin.Session.Activate(model, doc);
            // Adding the first object and idling once must not trigger a rebuild: Rebuilt stays 0.
            var id = doc.Objects.Add(new Point(Point3d.Origin), null, null, false);
            RhinoApp.RaiseIdle();
            Assert.Equal(0, model.Rebuilt);

            // Two idle passes follow the replace, yet Rebuilt must be exactly 1, so the model
            // rebuilds once per change, not once per idle.
            doc.Objects.Replace(id, new Point(new Point3d(1, 0, 0)));
            RhinoApp.RaiseIdle();
            RhinoApp.RaiseIdle();
            Assert.Equal(1, model.Rebuilt);
        }
        finally { Release(plugin.Session, doc); }
    }

    [Fact]
    public void PlugIn_OnSaveWritesDocumentCodeAndPersistedValuesBesideTheDocument()
    {
        var dir = TestSupport.TempDirectory();
        var doc = RhinoDoc.Open(Path.Combine(dir, "Fence.3dm"), out _);
        var plugin = new RigPlugIn();
        RhinoApp.RaiseIdle(); // the plug-in looks at the open document: no csproj beside it yet, nothing loads
        // With no output mode, activation and saving add no geometry to the opened document.
        plugin.Session.DefaultOutputMode = null;
        try
        {
            var services = plugin.Session.Activate(new TestModel(), doc);
            // The csproj appears only after activation, so the idle pass above loaded nothing and
            // the save below works against the model activated by hand.
            File.WriteAllText(Path.Combine(dir, "Fence.csproj"), "<Project />");
            services.GetRequiredService<PostSettings>().Height.Value = 7;

            doc.Save();

            Assert.True(File.Exists(Path.Combine(dir, "Document.cs")));
            var json = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(
                File.ReadAllText(Path.Combine(dir, "Fence.json")));
            // Fence.json maps component type name to property name to a string value, so Height 7
            // is stored as "7".
            Assert.Equal("7", json["PostSettings"]["Height"]);
        }
        finally
        {
            Release(plugin.Session, doc);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void RigOutput_SetsEachModeAndRebuilds_AndAnUnknownAnswerCancels()
    {
        var plugin = new RigPlugIn();
        var session = plugin.Session;
        var doc = RhinoDoc.CreateHeadless(null);
        var model = new TestModel();
        try
        {
            session.Activate(model, doc);
            // Each answer must set the matching mode and cause exactly one rebuild; "None" maps to
            // null.
            foreach (var (answer, mode) in new (string, RenderTarget?)[]
                     { ("Reference", RenderTarget.Reference), ("None", null), ("Preview", RenderTarget.Preview), ("Document", RenderTarget.Document) })
            {
                var rebuilt = model.Rebuilt;
                Assert.True(RhinoApp.RunScript("RigOutput " + answer, false));
                Assert.Equal(mode, session.DefaultOutputMode);
                Assert.Equal(rebuilt + 1, model.Rebuilt);
                if (mode is null) Assert.Empty(doc.Objects); // the reference objects went with the mode
            }
            // The default Count of 2 posts plus the one beam gives 3 managed, non-reference
            // objects in Document mode.
            Assert.Equal(3, doc.Objects.Count(o => !o.IsReference && o.Attributes.GetUserString("Rig.Managed") != null));

            // An unknown answer cancels: the mode stays Document and Rebuilt stays at 4, one per
            // valid answer above.
            Assert.False(RhinoApp.RunScript("RigOutput Sideways", false));
            Assert.Equal(RenderTarget.Document, session.DefaultOutputMode);
            Assert.Equal(4, model.Rebuilt);
        }
        finally { Release(session, doc); }
    }

    [Fact]
    public void RigLogLevel_SetsTheLevelOfLoggersMadeBeforeAndAfterIt()
    {
        // MinimumLevel is static, so it is saved here and restored in finally to keep other tests
        // at their usual level.
        var previous = RigLoggerProvider.MinimumLevel;
        new RigSession { DefaultOutputMode = null }.Activate(new TestModel(), RhinoDoc.CreateHeadless(null));
        // This logger exists before the level changes, which shows that the change reaches loggers
        // that already exist.
        var before = Log.For<PlugInTests>();
        try
        {
            Assert.True(RhinoApp.RunScript("RigLogLevel Warning", false));
            Assert.Equal(LogLevel.Warning, RigLoggerProvider.MinimumLevel);
            var lines = TestSupport.CommandLine(() =>
            {
                before.LogInformation("plain news");
                before.LogWarning("a warning");
            });
            Assert.DoesNotContain(lines, l => l.Contains("plain news"));
            Assert.Contains(lines, l => l.Contains("a warning"));

            Assert.True(RhinoApp.RunScript("RigLogLevel Debug", false));
            // A logger created after the level drops to Debug must also pass debug lines through.
            var after = Log.For<LoadingTests>();
            Assert.Contains(TestSupport.CommandLine(() => after.LogDebug("details")), l => l.Contains("details"));
        }
        finally
        {
            RigLoggerProvider.MinimumLevel = previous;
        }
    }

    [Fact]
    public void RigRebuildAndRigReload_WithNothingLoaded_WarnAndAnswerNothing()
    {
        // A fresh plug-in with no model activated, so both commands below have nothing to act on.
        _ = new RigPlugIn();
        bool rebuilt = true, reloaded = true;
        var lines = TestSupport.CommandLine(() =>
        {
            rebuilt = RhinoApp.RunScript("RigRebuild", false);
            reloaded = RhinoApp.RunScript("RigReload", false);
        });
        Assert.False(rebuilt);
        Assert.False(reloaded);
        Assert.Contains(lines, l => l.Contains("No active model to rebuild"));
        Assert.Contains(lines, l => l.Contains("No live-reload service is active"));
    }
}
