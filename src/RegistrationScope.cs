/*
 * Holds a per-thread callback that Register hands each component to while a scope is active;
 * outside a scope Register does nothing, and disposing clears the callback.
 */
namespace Rig;

internal static class RegistrationScope
{
    [ThreadStatic] private static Action<Component>? _action;

    public static IDisposable Activate(Action<Component> action)
    {
        _action = action;
        return new Scope(() => _action = null);
    }

    public static void Register(Component c) => _action?.Invoke(c);

    private sealed class Scope(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
