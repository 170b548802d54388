namespace Rig;

/// <summary>
/// Thread-scoped holder for the service provider currently being used to
/// construct a <see cref="Component"/> (root or array item). <see cref="RegistrationScope"/>
/// reads it when a component's constructor registers itself.
/// </summary>
internal static class ComponentActivator
{
    /// <summary>
    /// Each thread keeps its own current provider, so constructions running on different threads
    /// never see each other's provider.
    /// </summary>
    [ThreadStatic]
    private static IServiceProvider? _current;

    internal static IServiceProvider? Current => _current;

    internal static IDisposable Activate(IServiceProvider provider)
    {
        // Restoring the previous value lets nested activations unwind to the outer provider when
        // the inner scope is disposed.
        var previous = _current;
        _current = provider;
        return new Scope(() => _current = previous);
    }

    private sealed class Scope : IDisposable
    {
        private Action? _restore;
        public Scope(Action restore) => _restore = restore;
        public void Dispose() => _restore?.Invoke();
    }
}
