using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;

namespace Rig;

/// <summary>
/// Non-generic base for component arrays.
/// </summary>
public abstract class ComponentArray : Component
{
}

/// <summary>
/// Dynamically-sized typed component collection.
/// Items are constructed through the shared service provider, so constructor injection
/// works just like it does for Root objects.
/// </summary>
public abstract class ComponentArray<T> : ComponentArray where T : Component
{
    /// <summary>Number of component instances this collection exposes.</summary>
    public abstract Computed<int> Count { get; }

    /// <summary>
    /// Field initializers run before the base constructor, so this captures whatever provider is
    /// active while the array itself is constructed. The array must be built inside an activation
    /// scope, and that same provider serves every item created later.
    /// </summary>
    private readonly IServiceProvider? _sp = ComponentActivator.Current;

    private readonly Dictionary<int, T> _items = new();

    /// <summary>Access a typed child component by index.</summary>
    public T this[int index]
    {
        get
        {
            // Items are cached per index, so repeated reads of one index return the same instance.
            // The index is not checked against Count.
            if (_items.TryGetValue(index, out var existing))
                return existing;

            T created;
            // The entry is stored only after creation returns; if construction throws, nothing is
            // cached and the next read tries again.
            _items[index] = created = OnCreateItem(index);
            return created;
        }
    }

    /// <summary>
    /// Provides service arguments used while constructing a component instance at
    /// this array index. Override to pass additional dependencies by parameter.
    /// </summary>
    protected virtual Dictionary<Type, object> CreateItemServices(int index)
    {
        // Overrides that build their own dictionary must include ArrayIndex, or items asking for
        // it fall through to the shared provider.
        return new Dictionary<Type, object>
        {
            [typeof(ArrayIndex)] = new ArrayIndex(index)
        };
    }

    /// <summary>
    /// Creates a component instance for the given index.
    /// </summary>
    protected virtual T OnCreateItem(int index)
    {
        var extras = CreateItemServices(index);
        var itemProvider = new ArrayItemServiceProvider(_sp!, extras);
        // The item's own constructor registers under this provider, and any array the item owns
        // captures it too. Nested items therefore resolve their own index first and fall back
        // through the outer item's extras.
        using var _ = ComponentActivator.Activate(itemProvider);
        return ActivatorUtilities.CreateInstance<T>(
            itemProvider);
    }

    /// <summary>
    /// Object-level removal hook. Use it only when an individual instance must be
    /// removed without changing the collection count.
    ///
    /// Normal growth/shrink should be driven by the collection's reactive count; this
    /// method exists for pruning specific cached entries when needed.
    /// </summary>
    protected virtual void DropItem(int index) => _items.Remove(index);

    // Item-scoped service provider: serves [ArrayIndex] values captured at construction time
    // first and falls back to the holder's provider for everything else (i.e. the model's
    // services).
    private sealed class ArrayItemServiceProvider : IServiceProvider
    {
        private readonly IServiceProvider _inner;
        private readonly Dictionary<Type, object> _extras;

        public ArrayItemServiceProvider(IServiceProvider inner, Dictionary<Type, object> extras)
        {
            _inner = inner;
            _extras = extras;
        }

        public object? GetService(Type serviceType)
        {
            // Extras take precedence, shadowing any registration of the same type in the inner
            // provider.
            return _extras.TryGetValue(serviceType, out var inst)
                ? inst
                : _inner.GetService(serviceType);
        }
    }

}
