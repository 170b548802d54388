namespace Rig;

// A mutable reactive value. Reading Value adds the signal to the current
// Tracker deps set; writing a changed Value notifies subscribers.
public sealed class Signal<T> : IReactive
{
    private          T             _value;
    /// <summary>
    /// Because this is a set, subscribing the same delegate twice still gives one call per change.
    /// </summary>
    private readonly HashSet<Action> _subs;

    public Signal(T initial = default!)
    {
        _value = initial;
        _subs  = new HashSet<Action>();
    }

    public T Value
    {
        get
        {
            Tracker.OnRead(this);
            return _value;
        }
        set
        {
            // Writing an equal value notifies no one; this is also what ends two-way UI echo
            // loops.
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            // Iterating over a copy lets callbacks subscribe or unsubscribe while notifications
            // are running.
            foreach (var cb in _subs.ToArray()) cb();
        }
    }

    public void Subscribe(Action onChange) => _subs.Add(onChange);
    public void Unsubscribe(Action onChange) => _subs.Remove(onChange);

    // Implicit conversion lets Signal<T> be used wherever T is expected.
    public static implicit operator T(Signal<T> signal) => signal.Value;
}
