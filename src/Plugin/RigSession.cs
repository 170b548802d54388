/*
 * Holds the active model of a Rhino document: it builds the component tree through dependency
 * injection, tracks its parts for changes and renders them into the document. Activate tears down
 * the previous components, constructs the root while a registration scope collects every component
 * created, initializes them and renders. After that, the change tracker's callback applies full or
 * incremental updates to the active document, and RebuildAll forces a complete re-render.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Rhino;
using Rig.Rendering;

namespace Rig.Plugin;

public class RigSession
{
    private readonly Renderer _renderer = new Renderer();
    private readonly ChangeTracker _changeTracker;
    private readonly List<Component> _activeComponents = new List<Component>();
    private Model _modelDefinition = null;
    private readonly ILogger _log = Rig.Logging.Log.ForCategory(nameof(RigSession));

    internal IServiceProvider ServiceProvider { get; private set; } = null;
    internal Type MainControlsType { get; private set; } = null;
    internal Type MainComponentType { get; private set; } = null;
    public RenderTarget? DefaultOutputMode
    {
        get => _renderer.DefaultOutputMode;
        set => _renderer.DefaultOutputMode = value;
    }

    internal RhinoDoc ActiveDoc { get; private set; } = null;
    internal Component ActiveModel { get; private set; } = null;

    internal event Action<RigSession> ModelActivated;

    internal RigSession()
    {
        // The tracker passes each batch of part changes to OnChangesReady.
        _changeTracker = new ChangeTracker(OnChangesReady);
    }

    internal void Activate(Model model, IServiceProvider services, Type mainComponent, Type mainControls, RhinoDoc doc, bool isReload)
    {
        // The previous activation's components are destroyed before any field is replaced, so
        // their Destroy still runs against the old state.
        DestroyActiveComponents();

        _modelDefinition = model;
        ServiceProvider = services;
        MainControlsType = mainControls;
        MainComponentType = mainComponent;

        // The tracker is cleared before construction because parts are tracked as they register
        // below.
        _changeTracker.ClearRegistrations();

        var registered = new List<Component>();
        var partArrays = new List<IPartArray>();

        Component root;
        using (ComponentActivator.Activate(ServiceProvider))
        using (RegistrationScope.Activate(c =>
        {
            registered.Add(c);
            // Parts are tracked at once; part arrays are only collected here and are tracked after
            // construction finishes.
            if (c is Part p) _changeTracker.Track(p);
            else if (c is IPartArray pa) partArrays.Add(pa);
        }))
        {
            root = (Component)ActivatorUtilities.CreateInstance(ServiceProvider, MainComponentType);
        }

        foreach (var pa in partArrays)
            _changeTracker.Track(pa);
        _activeComponents.AddRange(registered);

        // Initialize runs only once the whole tree exists, in registration order.
        foreach (var component in registered)
            component.Initialize();

        ActivateModel(doc, root);

        if (isReload)
            InvokeModelHook(nameof(Model.OnReloaded), _modelDefinition.OnReloaded);
        else
            InvokeModelHook(nameof(Model.OnActivated), _modelDefinition.OnActivated);
    }

    /// <summary>
    /// A hook that throws is logged and not propagated, so activation or rebuild still completes.
    /// </summary>
    private void InvokeModelHook(string hookName, Action hook)
    {
        try
        {
            hook();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "[RigSession] Model.{Hook} threw", hookName);
        }
    }

    private void DestroyActiveComponents()
    {
        // Walking backwards destroys later-created components first; a Destroy that throws is
        // logged and the rest still run.
        for (var i = _activeComponents.Count - 1; i >= 0; i--)
        {
            var c = _activeComponents[i];
            try
            {
                c.Destroy();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "[RigSession] Destroy threw for '{TypeName}'", c.GetType().Name);
            }
        }
        _activeComponents.Clear();
    }

    private void ActivateModel(RhinoDoc doc, Component model)
    {
        _log.LogDebug("[RigSession] ActivateModel called for '{TypeName}'", model?.GetType().Name);

        // Removes what the previous model rendered into its own document, which may differ from
        // doc.
        if (ActiveModel is not null)
            _renderer.RemoveDocumentObjects(ActiveDoc);

        ActiveModel = model;
        ActiveDoc = doc;

        // Renders every registered component, not only the root.
        _renderer.Render(doc, _changeTracker.RegisteredComponents);

        doc.Views?.Redraw();
        // Subscribers are notified after the redraw request.
        ModelActivated?.Invoke(this);

        _log.LogDebug("[RigSession] ActivateModel completed");
    }

    private void OnChangesReady(ChangeBatch batch)
    {
        // Batches that arrive before the first activation are ignored.
        if (ActiveModel is null || ActiveDoc is null) return;
        var doc = ActiveDoc;
        var stopwatch = Stopwatch.StartNew();

        // A full rebuild removes everything and re-renders, skipping the incremental paths below.
        if (batch.IsFullRebuild)
        {
            _renderer.RemoveDocumentObjects(doc);
            _renderer.Render(doc, _changeTracker.RegisteredComponents);
            doc.Views?.Redraw();
            _log.LogDebug("[RigSession] Full rebuild {ElapsedMs}ms", stopwatch.ElapsedMilliseconds);
            return;
        }

        if (batch.Dirty is not null || batch.Removed is not null)
        {
            // Reference comparison keeps distinct parts that compare equal as separate entries; a
            // batch with only removals passes an empty dirty set.
            var dirty = batch.Dirty is null
                ? new HashSet<Part>(ReferenceComparer<Part>.Instance)
                : new HashSet<Part>(batch.Dirty, ReferenceComparer<Part>.Instance);
            _renderer.Render(doc, _changeTracker.RegisteredComponents, dirty, batch.Removed);
        }

        if (batch.AttributeDirty is not null)
        {
            foreach (var part in batch.AttributeDirty)
                _renderer.ModifyAttributes(doc, part);
            // The preview draws the attributes too: redraw its items with these parts dirty.
            if (DefaultOutputMode == RenderTarget.Preview)
                _renderer.Render(doc, _changeTracker.RegisteredComponents, new HashSet<Part>(batch.AttributeDirty, ReferenceComparer<Part>.Instance));
        }

        doc.Views?.Redraw();
        _log.LogDebug("[RigSession] Incremental update {ElapsedMs}ms", stopwatch.ElapsedMilliseconds);
    }

    internal void RebuildAll()
    {
        // Does nothing before the first activation; otherwise clears and re-renders every
        // registered component, then calls the model's OnRebuilt hook.
        if (ActiveModel is null || ActiveDoc is null)
            return;

        _log.LogDebug("[RigSession] RebuildAll called");
        _renderer.RemoveDocumentObjects(ActiveDoc);
        _renderer.Render(ActiveDoc, _changeTracker.RegisteredComponents);
        ActiveDoc.Views?.Redraw();
        InvokeModelHook(nameof(Model.OnRebuilt), _modelDefinition.OnRebuilt);
    }

    internal void DisablePreview(RhinoDoc doc)
    {
        _renderer.DisablePreview(doc);
    }
}
