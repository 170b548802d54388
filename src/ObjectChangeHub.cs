/*
 * Turns RhinoDoc object events into per-name callbacks: a subscriber registers an action under an
 * object name and it runs whenever an object with that name is added, deleted, undeleted, replaced
 * or has its attributes changed. Callbacks live in a name-keyed dictionary guarded by one lock,
 * and disposing the returned handle removes the callback again.
 */
using Rhino;
using Rhino.DocObjects;

namespace Rig;

// Singleton service that fires events when objects in the RhinoDoc change.
// RhinoInput components subscribe to react when matching objects are added/modified/deleted.
public class ObjectChangeHub
{
    private readonly object                                       _gate        = new();
    private readonly Dictionary<string, List<Action>>             _subscribers = new(StringComparer.Ordinal);

    public ObjectChangeHub()
    {
        // The handlers attach to static RhinoDoc events, so changes in any open document reach
        // subscribers.
        EventHandler<RhinoObjectEventArgs> onObjectEvent = (_, e) =>
            Dispatch(e.TheObject?.Attributes?.Name);

        RhinoDoc.AddRhinoObject         += onObjectEvent;
        RhinoDoc.DeleteRhinoObject      += onObjectEvent;
        RhinoDoc.UndeleteRhinoObject    += onObjectEvent;

        // Both old and new names are notified when they differ, so renaming an object reaches
        // subscribers of the name it left and of the one it gained.
        RhinoDoc.ReplaceRhinoObject += (_, e) =>
        {
            Dispatch(e.OldRhinoObject?.Attributes?.Name);
            var newName = e.NewRhinoObject?.Attributes?.Name;
            if (!string.Equals(newName, e.OldRhinoObject?.Attributes?.Name, StringComparison.Ordinal))
                Dispatch(newName);
        };

        RhinoDoc.ModifyObjectAttributes += (_, e) =>
        {
            Dispatch(e.OldAttributes?.Name);
            var newName = e.RhinoObject?.Attributes?.Name;
            if (!string.Equals(newName, e.OldAttributes?.Name, StringComparison.Ordinal))
                Dispatch(newName);
        };
    }

    // Returns an IDisposable that will call onChanged whenever an object with the given name
    // is added, deleted, undeleted, modified, or replaced in the active RhinoDoc.
    internal IDisposable Subscribe(string name, Action onChanged)
    {
        // An empty name or null callback gets a handle whose Dispose does nothing.
        if (string.IsNullOrEmpty(name) || onChanged is null) return new Subscription(null, null, this);

        lock (_gate)
        {
            if (!_subscribers.TryGetValue(name, out var list))
                _subscribers[name] = list = [];
            list.Add(onChanged);
        }

        return new Subscription(name, onChanged, this);
    }

    private void Dispatch(string? name)
    {
        if (string.IsNullOrEmpty(name)) return;

        Action[] snapshot;
        lock (_gate)
        {
            if (!_subscribers.TryGetValue(name, out var list) || list.Count == 0) return;
            // Callbacks run on a copy outside the lock, so one may subscribe or unsubscribe
            // without deadlocking or changing the list being walked; a thrown exception is traced
            // and the remaining callbacks still run.
            snapshot = list.ToArray();
        }

        foreach (var action in snapshot)
        {
            try   { action(); }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError($"ObjectChangeHub callback failed: {e}");
            }
        }
    }

    private void Unsubscribe(string name, Action onChanged)
    {
        lock (_gate)
        {
            if (!_subscribers.TryGetValue(name, out var list)) return;
            // Removes one occurrence, so a callback subscribed twice needs two disposals; an
            // emptied name is dropped from the dictionary.
            list.Remove(onChanged);
            if (list.Count == 0) _subscribers.Remove(name);
        }
    }

    private sealed class Subscription(string? name, Action? callback, ObjectChangeHub owner) : IDisposable
    {
        private string? _name     = name;
        private Action? _callback = callback;

        public void Dispose()
        {
            // Fields are cleared before unsubscribing, so a second Dispose sees null and does
            // nothing.
            var n = _name;
            var cb = _callback;
            _name     = null;
            _callback = null;

            if (n is not null && cb is not null)
                owner.Unsubscribe(n, cb);
        }
    }
}
