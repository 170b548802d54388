/*
 * Records, per thread, which reactive sources are read while a tracking scope is active; Track
 * swaps in a deps set and disposing its scope restores the previous one, so scopes nest.
 */
namespace Rig;

internal static class Tracker
{
    [ThreadStatic]
    private static HashSet<IReactive>? _current;

    public static IDisposable Track(HashSet<IReactive> deps)
    {
        var previous = _current;
        _current = deps;
        return new TrackingScope(() => _current = previous);
    }

    public static void OnRead(IReactive source) => _current?.Add(source);

    private sealed class TrackingScope : IDisposable
    {
        private readonly Action _restore;

        public TrackingScope(Action restore) => _restore = restore;

        public void Dispose() => _restore();
    }
}
