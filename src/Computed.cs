namespace Rig;

/// <summary>
/// A derived value whose tracked dependencies are discovered lazily on first read.
/// Not a Component — only reads inside the compute callback register as dependencies.
/// </summary>
public sealed class Computed<T> : IReactive
{
    private T? _cached;
    private readonly Func<T> _compute;
    private readonly Action _invalidate;
    /// <summary>
    /// Starts dirty so the first read always runs the compute callback.
    /// </summary>
    private bool _dirty = true;
    private readonly HashSet<IReactive> _deps = new();

    // Subscribers: anything that should be told this value may have changed
    private readonly HashSet<Action> _subs = new();

    public Computed(Func<T> compute)
    {
        _compute = compute;
        _invalidate = Invalidate; // cache once so we can unsubscribe the same delegate
    }

    /// <summary>Read this value, re-computing it first if anything it touches has
    /// changed since the last read. The read itself registers as a dependency when
    /// another computed pulls this one.</summary>
    public T Value
    {
        get
        {
            // Let an enclosing computed discover this as a dependency (we implement IReactive)
            Tracker.OnRead(this);
            // Recomputation happens only on read; invalidation just marks the value stale.
            if (_dirty) Recompute();
            return _cached!;
        }
    }

    public void Subscribe(Action callback) => _subs.Add(callback);
    public void Unsubscribe(Action callback) => _subs.Remove(callback);

    private void Recompute()
    {
        // Drop old edges, then record a fresh set from this run
        foreach (var dep in _deps) dep.Unsubscribe(_invalidate);
        _deps.Clear();
        // If the callback throws, the value stays dirty and no dependencies are subscribed, so the
        // next read retries.
        using (Tracker.Track(_deps))
            _cached = _compute();
        // Only the dependencies read during this run stay subscribed, so branches not taken this
        // time stop causing invalidations.
        foreach (var dep in _deps) dep.Subscribe(_invalidate);
        _dirty = false;
    }

    private void Invalidate()
    {
        if (_dirty) return; // already stale, nothing more to do
        // Marking dirty before notifying makes re-entrant or cyclic invalidations stop at the
        // early return above.
        _dirty = true;
        // Propagate outward to whatever depends on us
        foreach (var cb in _subs.ToArray()) cb();
    }
}
