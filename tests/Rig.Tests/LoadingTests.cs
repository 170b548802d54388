/*
 * Exercises how a built project becomes the session's active model. ProjectLoader copies the
 * assembly and loads the copy into a collectible load context, picks its single Model type and
 * activates it on a headless Rhino document. It also reads the target framework from a project
 * file. Saved settings are checked by writing them through SignalStore and activating again from
 * that JSON file. The live-reload test builds a copy of the sample project with the dotnet CLI,
 * then edits its source and waits up to a minute for the watcher's output on the command line.
 */
using System.Diagnostics;
using System.Runtime.Loader;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rig.Generation;
using Rig.Plugin;
using Xunit;

namespace Rig.Tests;

public class LoadingTests
{
    /// <summary>
    /// A null DefaultOutputMode keeps activations from drawing or placing objects, so these tests
    /// only look at the loaded model and its services.
    /// </summary>
    private static RigSession Session() => new() { DefaultOutputMode = null };

    [Fact]
    public void Load_ShadowCopiesTheSampleIntoACollectibleContext_AndActivatesItsModel()
    {
        var session = Session();
        var loader = new ProjectLoader(null, session);

        // The returned assembly is the loaded copy, not the sample file itself.
        var assembly = loader.Load(TestSupport.SampleDll);

        // A collectible context is what lets the loader unload the assembly later. A Location that
        // differs from the sample's path shows the file was copied before loading, which leaves
        // the original free to be rebuilt.
        Assert.True(AssemblyLoadContext.GetLoadContext(assembly).IsCollectible);
        Assert.NotEqual(TestSupport.SampleDll, assembly.Location);
        // isReload false marks this as a first activation rather than a reload.
        Assert.True(loader.ActivateAssembly(assembly, RhinoDoc.CreateHeadless(null), isReload: false));
        Assert.Equal("Fence", session.ActiveModel.GetType().Name);
        Assert.Equal("FenceControls", session.MainControlsType.Name);
    }

    [Fact]
    public void GetTargetFramework_ReadsOne_PrefersNet8To6AmongSeveral_ElseNull()
    {
        // Writes a one-PropertyGroup csproj into a fresh directory. Passing null leaves the
        // directory with no project file at all.
        static string Read(string properties)
        {
            var dir = TestSupport.TempDirectory();
            if (properties != null)
                File.WriteAllText(Path.Combine(dir, "X.csproj"), $"<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup>{properties}</PropertyGroup></Project>");
            return ProjectLoader.GetTargetFramework(dir);
        }

        Assert.Equal("net10.0", Read("<TargetFramework>net10.0</TargetFramework>"));
        // The list is split on semicolons and each entry is trimmed. net7.0 is chosen over net48
        // and net10.0 because it lies in the preferred net8 to net6 range.
        Assert.Equal("net7.0", Read("<TargetFrameworks>net48; net7.0 ;net10.0</TargetFrameworks>"));
        Assert.Equal("net48", Read("<TargetFrameworks>net48;net10.0</TargetFrameworks>"));
        // A project with neither TargetFramework nor TargetFrameworks yields null, and so does a
        // directory with no project.
        Assert.Null(Read("<OutputType>Library</OutputType>"));
        Assert.Null(Read(null));
    }

    [Fact]
    public void ActivateAssembly_RefusesNoModelOrSeveral_AndKeepsTheActiveModel()
    {
        var session = Session();
        var doc = RhinoDoc.CreateHeadless(null);
        session.Activate(new TestModel(), doc);
        var active = session.ActiveModel;
        var loader = new ProjectLoader(null, session);

        // The Eto assembly holds no Model type, while the test assembly holds several, such as
        // TestModel and WarningsOnlyModel. Both cases must be refused.
        Assert.False(loader.ActivateAssembly(typeof(Eto.Forms.Control).Assembly, doc, false));
        Assert.False(loader.ActivateAssembly(typeof(TestModel).Assembly, doc, false)); // several Model types
        // A refused activation must leave the model that was already active in place.
        Assert.Same(active, session.ActiveModel);
    }

    [Fact]
    public void SignalStore_SavesPersistedSignals_AndANewActivationReadsBackWhatConverts()
    {
        var doc = RhinoDoc.CreateHeadless(null);
        var session = Session();
        var store = session.Activate(new TestModel(), doc);
        store.GetRequiredService<PostSettings>().Count.Value = 3;
        store.GetRequiredService<PostSettings>().Colour.Value = System.Drawing.Color.FromArgb(0, 128, 255);
        var path = Path.Combine(TestSupport.TempDirectory(), "Fence.json");

        store.GetRequiredService<SignalStore>().Save(path);
        // The saved file maps a service type name to its property names, and each property name to
        // its value as a string, so Count is stored as "3".
        var saved = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path));
        Assert.Equal("3", saved["PostSettings"]["Count"]);
        // Passing the path to Activate makes the new activation's store read the saved values back
        // into fresh signals.
        var readBack = session.Activate(new TestModel(), doc, path).GetRequiredService<PostSettings>();
        Assert.Equal(3, readBack.Count.Value);
        Assert.Equal(System.Drawing.Color.FromArgb(0, 128, 255), readBack.Colour.Value);

        // "lots" cannot convert to int, so Count keeps its default of 2. "7" still restores
        // Height, and signals missing from the file are simply not set.
        File.WriteAllText(path, """{"PostSettings": {"Count": "lots", "Height": "7"}}""");
        var restored = session.Activate(new TestModel(), doc, path).GetRequiredService<PostSettings>();
        Assert.Equal(2, restored.Count.Value);
        Assert.Equal(7, restored.Height.Value);
    }

    [Fact]
    public void LiveReload_RebuildsAndReloadsACopyOfTheSample_AndLogsCompilerErrors()
    {
        var dir = TestSupport.TempDirectory();
        var source = Path.Combine(dir, "SampleModel.cs");
        File.Copy(Path.Combine(TestSupport.SampleDirectory, "SampleModel.cs"), source);
        // The sample's csproj reaches shared projects through a path two levels up. Replacing that
        // prefix with the repository root lets the copy build from a temporary directory.
        File.WriteAllText(Path.Combine(dir, "Sample.csproj"), File.ReadAllText(Path.Combine(TestSupport.SampleDirectory, "Sample.csproj"))
            .Replace(@"..\..\", TestSupport.RepoRoot + Path.DirectorySeparatorChar));
        var doc = TestSupport.DocumentWithEveryKindOfName();
        DocumentCodeGenerator.Generate(doc, dir, "Sample"); // the build proves Document.cs compiles in a user's project
        Assert.True(File.Exists(Path.Combine(dir, "Document.cs")));
        Build(dir);

        var session = Session();
        var loader = new ProjectLoader(null, session);
        // The service watches the source directory and loads from the Debug net10.0 output that
        // Build has just produced.
        var service = new LiveReloadService(Path.Combine(dir, "bin", "Debug", "net10.0", "Sample.dll"), dir, doc, loader);
        try
        {
            Assert.True(loader.ActivateAssembly(service.LoadAssembly(), doc, false));
            var first = session.ActiveModel;
            service.StartWatching();

            // Changing a constructor argument in the source sets off a rebuild. The wait ends when
            // the reloaded sample prints its OnReloaded line, and the active model must then be a
            // new instance.
            WaitForCommandLine(() => File.WriteAllText(source, File.ReadAllText(source).Replace("new(10)", "new(12)")), "Sample: OnReloaded");
            var reloaded = session.ActiveModel;
            Assert.NotSame(first, reloaded);

            // Appending code that cannot compile makes the build print a compiler error to the
            // command line. The reload does not happen, so the previous model stays active.
            WaitForCommandLine(() => File.AppendAllText(source, "\nclass Broken { int x = ; }\n"), ": error ");
            Assert.Same(reloaded, session.ActiveModel);
        }
        finally
        {
            // Disposing the watcher first stops new rebuilds from starting while the loader
            // unloads and the directory is deleted.
            service.Dispose();
            loader.Unload();
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Runs the edit inside TestSupport.CommandLine so that command-window output is captured. It
    /// then polls for up to 60 seconds until some captured line contains the expected text.
    /// </summary>
    private static void WaitForCommandLine(Action edit, string text) => TestSupport.CommandLine(() =>
    {
        edit();
        TestSupport.Until(() => RhinoApp.CapturedCommandWindowStrings(false).Any(l => l.Contains(text)), 60000);
    });

    private static void Build(string dir)
    {
        // -nodeReuse:false stops MSBuild from leaving worker nodes running after this build.
        var start = new ProcessStartInfo("dotnet", "build -nodeReuse:false")
            { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        using var build = Process.Start(start);
        // Standard output is drained asynchronously while standard error is read to its end. This
        // way neither pipe can fill up and block the child process while the other is being read.
        var output = build.StandardOutput.ReadToEndAsync();
        var errors = build.StandardError.ReadToEnd();
        build.WaitForExit();
        // On failure, both streams are put into the assertion message.
        Assert.True(build.ExitCode == 0, output.Result + errors);
    }
}
