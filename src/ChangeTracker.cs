using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Rig;

/// <summary>
/// Encapsulates what changed in the document. Consumers receive these
/// for incremental scene updates instead of rebuilding everything.
/// </summary>
internal readonly struct ChangeBatch
{
    /// <summary>
    /// In an incremental batch, Dirty and AttributeDirty are null when no part reached that level,
    /// and Removed is null when nothing was removed. A full rebuild leaves all three null, so read
    /// IsFullRebuild first.
    /// </summary>
    public readonly Part[] Dirty;
    public readonly Part[] AttributeDirty;
    public readonly Part[] Removed;
    public readonly bool IsFullRebuild;

    private ChangeBatch(Part[] dirty, Part[] attrDirty, Part[] removed, bool fullRebuild)
    {
        Dirty = dirty;
        AttributeDirty = attrDirty;
        Removed = removed;
        IsFullRebuild = fullRebuild;
    }

    /// <summary>Incremental update for specific components.</summary>
    public static ChangeBatch Incremental(Part[] dirty, Part[] attributeDirty, Part[]? removed = null)
        => new(dirty, attributeDirty, removed!, false);

    /// <summary>Full scene rebuild (filter set changed).</summary>
    public static ChangeBatch FullRebuild()
        => new(null!, null!, null!, true);
}

/// <summary>
/// Tracks geometry changes and dispatches them as throttled ChangeBatch
/// events. Uses Geometry.Subscribe / Transform.Subscribe for change
/// detection, and IPartArray.Count.Subscribe for container dynamics.
/// When a container count shrinks, destroyed components should pass
/// their geometry to MarkRemoved so the consumer can remove display nodes.
/// </summary>
internal class ChangeTracker
{
    private readonly System.Action<ChangeBatch> _onChangesReady;
    private readonly Dictionary<Part, Handlers> _handlers = new(ReferenceComparer<Part>.Instance);
    /// <summary>
    /// Holds the highest level each part reached since the last dispatch. Guarded by _dirtyLock
    /// with _removedParts, since FireChanges can run on the timer thread.
    /// </summary>
    private readonly Dictionary<Part, DirtyLevel> _dirty = new(ReferenceComparer<Part>.Instance);
    private readonly List<Part> _removedParts = new();
    private readonly List<Part> _registeredComponents = new();
    private readonly List<System.Action> _collectionCleanups = new();
    private readonly object _dirtyLock = new();
    private readonly object _throttleLock = new();
    private readonly Microsoft.Extensions.Logging.ILogger _log = Logging.Log.ForCategory("ChangeTracker");
    private System.Threading.Timer? _throttleTimer;
    private const int ThrottleMs = 100;

    /// <summary>The current set of registered components (includes dynamic array items).</summary>
    public IReadOnlyList<Part> RegisteredComponents => _registeredComponents;

    public ChangeTracker(System.Action<ChangeBatch> onChangesReady)
    {
        _onChangesReady = onChangesReady;
    }

    private enum DirtyLevel
    {
        AttributesOnly = 0,
        Full = 1
    }

    private void MarkDirty(Part part, DirtyLevel level)
    {
        lock (_dirtyLock)
        {
            // Upgrade only: AttributesOnly then Full gives Full, and Full then AttributesOnly
            // stays Full until dispatched. This relies on Full being numerically above
            // AttributesOnly.
            if (!_dirty.TryGetValue(part, out var existing) || level > existing)
                _dirty[part] = level;
        }
        ThrottledDispatch();
    }

    // Geometry changed (touches all renderers) → upgrade to Full
    private void OnGeometryInvalidated(Part part)
        => MarkDirty(part, DirtyLevel.Full);

    // Transform changed → upgrade to Full
    private void OnTransformInvalidated(Part part)
        => MarkDirty(part, DirtyLevel.Full);

    // Custom attributes changed → lightweight per-leaf path
    private void OnAttributesInvalidated(Part part)
        => MarkDirty(part, DirtyLevel.AttributesOnly);

    /// <summary>
    /// Start tracking a component's geometry and optional transform.
    /// </summary>
    public void Track(Part part)
    {
        // Null and already-tracked parts are ignored, so a part is not subscribed twice.
        if (part == null || _handlers.ContainsKey(part)) return;

        // The handlers are stored so Untrack can pass the same delegate instances back to
        // Unsubscribe.
        var geoHandler = () => OnGeometryInvalidated(part);
        part.Geometry?.Subscribe(geoHandler);

        System.Action? xformHandler = null;
        if (part.Transform is not null)
        {
            xformHandler = () => OnTransformInvalidated(part);
            part.Transform.Subscribe(xformHandler);
        }

        System.Action? attrHandler = null;
        if (part.Attributes is not null)
        {
            attrHandler = () => OnAttributesInvalidated(part);
            part.Attributes.Subscribe(attrHandler);
        }

        _handlers[part] = new Handlers(geoHandler, xformHandler, attrHandler);
        _registeredComponents.Add(part);
    }

    /// <summary>
    /// Watch a dynamic component collection. When it grows, call Track on
    /// new items. When it shrinks, call Destroy on evicted items and track
    /// their geometry for removal, then Untrack.
    /// </summary>
    internal void Track(IPartArray collection)
    {
        // Mirrors the collection's items by index; its Count is the previous count each callback
        // compares against.
        var items = new List<Part>();

        void OnCountChanged()
        {
            var count = collection.Count.Value;
            var previousCount = items.Count;

            // Handle shrink first (matters during reset)
            for (int i = previousCount - 1; i >= count; i--)
            {
                // The loop walks from the end so RemoveAt and DropTrackedItem never shift an index
                // still to be visited. Example: count 5 to 3 removes index 4, then 3.
                var item = items[i];
                // Destroy runs before Untrack, and any mark raised during Destroy is removed
                // below, so the part is reported only as removed.
                SafeDestroy(item);
                Untrack(item);
                collection.DropTrackedItem(i);
                items.RemoveAt(i);
                // Track the removed component's geometry for display node cleanup
                lock (_dirtyLock)
                {
                    _dirty.Remove(item);
                    _removedParts.Add(item);
                }
            }

            // Handle grow
            for (int i = previousCount; i < count; i++)
            {
                // Tracked before Initialize so changes raised during Initialize are caught; the
                // explicit Full mark delivers the new item even if Initialize raises nothing.
                var item = collection.GetTrackedItem(i);
                items.Add(item);
                Track(item);
                item.Initialize();
                MarkDirty(item, DirtyLevel.Full);
            }

            // After a shrink, schedule a dispatch so the removals are delivered.
            if (count < previousCount)
                ThrottledDispatch();
        }

        // Subscribed before the initial call below; items starts empty, so that call's grow loop
        // adopts every existing item.
        collection.Count.Subscribe(OnCountChanged);
        // Unsubscribes first so later count changes no longer reach this tracker; items are only
        // destroyed here, and ClearRegistrations untracks them afterwards.
        _collectionCleanups.Add(() =>
        {
            collection.Count.Unsubscribe(OnCountChanged);
            foreach (var item in items)
                SafeDestroy(item);
        });

        // Adopt items that were already present when tracking starts.
        OnCountChanged();
    }

    private void SafeDestroy(Part part)
    {
        // A throwing Destroy is logged and swallowed so the remaining items are still untracked
        // and removed.
        try { part.Destroy(); }
        catch (Exception ex) { _log.LogError(ex, "[ChangeTracker] Destroy threw for '{TypeName}'", part.GetType().Name); }
    }

    /// <summary>Stop tracking a component's geometry and transform.</summary>
    public void Untrack(Part? part)
    {
        if (part == null || !_handlers.TryGetValue(part, out var h)) return;
        _handlers.Remove(part);
        part.Geometry?.Unsubscribe(h.Geometry);
        if (h.Transform is not null)
            part.Transform?.Unsubscribe(h.Transform);
        if (h.Attributes is not null)
            part.Attributes?.Unsubscribe(h.Attributes);
        _registeredComponents.Remove(part);
    }

    /// <summary>Clear all tracked registrations and component references.
    /// Dynamic arrays will be re-subscribed when new instances are created.</summary>
    public void ClearRegistrations()
    {
        foreach (var cleanup in _collectionCleanups)
            cleanup();
        _collectionCleanups.Clear();

        // Copied because Untrack removes from _registeredComponents during the loop.
        var tracked = _registeredComponents.ToArray();
        foreach (var part in tracked)
            Untrack(part);
        lock (_dirtyLock)
        {
            _dirty.Clear();
            _removedParts.Clear();
        }
    }

    /// <summary>After a write burst, restart a short trailing-edge throttle. The one dispatch
    /// that lands after the burst settles does one pass, so a burst collapses to a
    /// single dispatch.</summary>
    private void ThrottledDispatch()
    {
        lock (_throttleLock)
        {
            // One timer, reused: each call pushes its due time ThrottleMs out. Marks at 0, 60 and
            // 120 ms give one dispatch near 220 ms.
            if (_throttleTimer == null)
                _throttleTimer = new System.Threading.Timer(_ => Dispatch(), null, ThrottleMs, Timeout.Infinite);
            else
                _throttleTimer.Change(ThrottleMs, Timeout.Infinite);
        }
    }

    private void Dispatch()
    {
        _log.LogDebug("[ChangeTracker] Throttle: dispatching");
        // With an Eto application, FireChanges is posted to the UI thread; without one it runs on
        // the timer thread.
        if (Eto.Forms.Application.Instance is not null)
            Eto.Forms.Application.Instance.AsyncInvoke(FireChanges);
        else
            FireChanges();
    }

    private void FireChanges()
    {
        Part[]? dirty = null;
        Part[]? attr = null;
        Part[]? removed = null;

        lock (_dirtyLock)
        {
            if (_removedParts.Count == 0 && _dirty.Count == 0) return;

            if (_removedParts.Count > 0)
            {
                removed = _removedParts.ToArray();
                _removedParts.Clear();
            }

            if (_dirty.Count > 0)
            {
                List<Part>? dirtyList = null;
                List<Part>? attrList = null;

                // Each part lands in exactly one list: Full in Dirty, AttributesOnly in
                // AttributeDirty.
                foreach (var kvp in _dirty)
                {
                    switch (kvp.Value)
                    {
                        case DirtyLevel.Full: (dirtyList ??= new()).Add(kvp.Key); break;
                        default: (attrList ??= new()).Add(kvp.Key); break;
                    }
                }
                _dirty.Clear();

                dirty = dirtyList?.ToArray();
                attr = attrList?.ToArray();
            }
        }

        // Called after the lock is released, so handlers on other threads are not blocked; their
        // marks go into the next batch.
        _onChangesReady(ChangeBatch.Incremental(dirty!, attr!, removed));
    }

    private readonly record struct Handlers(System.Action Geometry, System.Action? Transform, System.Action? Attributes);
}
