using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Rig.UI;

namespace Rig.Plugin;

using System;
using System.IO;
using Logging;
using Rhino;
using Rhino.PlugIns;

public class RigPlugIn : PlugIn
{
    static readonly ILogger<RigPlugIn> _log = Log.For<RigPlugIn>();
    RigPanel _panel;

    public static RigPlugIn Instance { get; private set; }
    internal ProjectLoader ProjectLoader { get; private set; }
    internal RhinoDoc ActiveDoc => Session.ActiveDoc;

    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    internal void RegisterPanel(RigPanel panel)
    {
        _panel = panel;
        // ModelActivated may have fired before the panel existed, so fill it now.
        _panel.Rebuild(Session); // populate in case project was already activated
    }
    public RigSession Session { get; } = new();

    public RigPlugIn()
    {
        Instance = this;
        try
        {
            _log.LogInformation("Rig plugin loading. Log file: {Path}", Log.LogFilePath);
            _log.LogInformation("This is an Alpha version of Rig that will stop working on {Date:dd-MMM-yyyy}.", ProjectLoader.BetaExpiration);

            // _panel stays null until RegisterPanel is called, so activations before then are
            // skipped.
            Session.ModelActivated += s => _panel?.Rebuild(s);

            ProjectLoader = new ProjectLoader(this, Session);

            // ----- When a document is replaced, update the model graph;
            //       this marks the model-graph dirty so it will
            //       update the next time RhinoApp idles.

            var dirty = false;
            RhinoDoc.ReplaceRhinoObject += (_, _) => dirty = true;
            RhinoApp.Idle += (_, _) =>
            {
                if (!dirty) return;
                // Clear the flag before rebuilding, so a failed rebuild is not retried on every
                // idle pass. Replacements made during the rebuild set it again and trigger one
                // more pass.
                dirty = false;
                try { Session.RebuildAll(); }
                catch (Exception ex) { _log.LogError(ex, "Idle rebuild failed"); }
            };

            // ----- On open, determine if this document contains a Rig project
            //       directory. If it does, load the Rig dll.
            //       On HandleOpenDocument the initial currently-active document is not considered as it was
            //       open before this plugin was loaded. HandleOpenDocument is manually invoked at the end of this constructor.
            RhinoDoc.EndOpenDocument += (_, e) => HandleOpenDocument(e.FileName, e.Document);

            RhinoDoc.EndSaveDocument += (_, e) => HandleSaveDocument(e.Document);

            // ----- The current document is active when the plugin is loaded.

            LoadDocumentOpenedBeforePlugIn();

            _log.LogInformation("Rig plugin constructed.");
        }
        catch (Exception ex)
        {
            _log.LogCritical(ex, "Rig plugin failed to load.");
            // Rethrow so Rhino sees the construction fail after it is logged.
            throw;
        }
    }

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        _log.LogInformation("Rig plugin loaded by Rhino.");
        return base.OnLoad(ref errorMessage);
    }

    // For some reason, EndOpenDocument doesn't invoke on the initial active document, so re-invoke it manually
    void LoadDocumentOpenedBeforePlugIn()
    {
        EventHandler onIdle = null;

        onIdle = (_, _) =>
        {
            // Unsubscribe first so this handler runs on one idle pass only.
            RhinoApp.Idle -= onIdle;

            var doc = RhinoDoc.ActiveDoc;
            // An empty path means the document was never saved, so there is no .csproj to match.
            if (doc is not null && !(string.IsNullOrEmpty(doc.Path)))
                HandleOpenDocument(doc.Path, doc);
        };

        RhinoApp.Idle += onIdle;
    }

    // Track which document we've already scheduled load for
    uint _scheduledDocSerial = 0;

    void HandleOpenDocument(string filename, RhinoDoc doc)
    {
        if (!HasMatchingCsproj(filename))
            return;

        // Only schedule one load per document.
        if (doc.RuntimeSerialNumber == _scheduledDocSerial)
            return;
        // Record the serial before the deferred load runs, so a second call for the same document
        // (from EndOpenDocument or the startup idle check) returns early. Only the latest serial
        // is kept, so reopening an earlier document schedules a new load.
        _scheduledDocSerial = doc.RuntimeSerialNumber;

        // Document is fully set up when we get Idle (after file dialog closes)
        EventHandler onIdle = null;
        onIdle = (_, _) =>
        {
            RhinoApp.Idle -= onIdle;

            _log.LogInformation("Loading project: {Name}", Path.GetFileNameWithoutExtension(filename));
            RhinoApp.Wait();

            try
            {
                ProjectLoader.LoadProject(filename, doc);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error in EndOpenDocument handler");
            }
        };

        RhinoApp.Idle += onIdle;
    }

    void HandleSaveDocument(RhinoDoc doc)
    {
        if (!HasMatchingCsproj(doc.Path))
            return;

        try
        {
            var projectDir = ProjectLoader.ActiveProjectDirectory;
            var rootNamespace = ProjectLoader.ActiveRootNamespace;

            // Fallback if project loader lost context
            if (string.IsNullOrEmpty(projectDir) || string.IsNullOrEmpty(rootNamespace))
            {
                // Derived from the document path. For example, C:\p\Foo.3dm gives directory C:\p
                // and namespace Foo. HasMatchingCsproj has already confirmed that C:\p\Foo.csproj
                // exists.
                projectDir = Path.GetDirectoryName(doc.Path);
                rootNamespace = Path.GetFileNameWithoutExtension(doc.Path);
            }

            Generation.DocumentCodeGenerator.Generate(doc, projectDir, rootNamespace);

            // Save input variable values to JSON
            var jsonPath = Path.Combine(projectDir, rootNamespace + ".json");
            var store = Session.ServiceProvider?.GetService<SignalStore>();
            store?.Save(jsonPath);
            _log.LogDebug("[Persist] Saved state to {Path}", jsonPath);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Error on save");
        }
    }

    static bool HasMatchingCsproj(string documentPath)
    {
        if (string.IsNullOrEmpty(documentPath))
            return false;

        var projectDir = Path.GetDirectoryName(documentPath);
        var projectName = Path.GetFileNameWithoutExtension(documentPath);

        if (string.IsNullOrEmpty(projectDir) || string.IsNullOrEmpty(projectName))
            return false;

        // Foo.3dm matches only Foo.csproj in the same folder.
        return File.Exists(Path.Combine(projectDir, projectName + ".csproj"));
    }
}
