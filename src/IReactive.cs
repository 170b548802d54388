namespace Rig;

// A reactive source: Signal, Computed. Subscribers are told when the value may have changed;
// the Tracker collects the sources a computation reads.
public interface IReactive
{
    void Subscribe(Action onChange);
    /// <summary>
    /// Callers pass back the exact delegate instance they subscribed.
    /// </summary>
    void Unsubscribe(Action onChange);
}
