/*
 * Collects app setup before the container is built: a service collection, logging settings, the
 * root component and controls types, and the component types whose signals are persisted.
 * AutoRegisterComponents scans the root component's assembly and adds each concrete component and
 * controls type not already registered, so Root must be called first. AutoRegisterNamedObjects
 * reads a RhinoDoc once and adds keyed registrations per object name for the objects, a RhinoInput
 * and each geometry type found.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rig;

public sealed class ModelBuilder
{
    private readonly List<Type> _persistTypes = [];

    internal ModelBuilder()
    {
        Services    = new ServiceCollection();
        Logging     = new Logging.LoggingConfiguration();
    }

    public IServiceCollection         Services { get; }
    public Logging.LoggingConfiguration Logging { get; }

    internal Type? MainComponentType { get; private set; }
    internal Type? MainControlsType  { get; private set; }

    internal IReadOnlyList<Type> PersistTypes => _persistTypes;

    public void Root<TComponent>() where TComponent : Component
        => MainComponentType = typeof(TComponent);

    public void Controls<TControls>() where TControls : UI.IControls
        => MainControlsType = typeof(TControls);

    public void Persist<TComponent>() where TComponent : Component
        => _persistTypes.Add(typeof(TComponent));

    // Scans the root component's assembly for concrete component and controls types
    // that are not yet registered and registers them.
    internal void AutoRegisterComponents()
    {
        if (MainComponentType is null)
            throw new InvalidOperationException("Call Root<TComponent>() before AutoRegisterComponents.");

        var asm   = MainComponentType.Assembly;
        Type[] types;
        try   { types = asm.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t is not null).ToArray()!; }

        var controlsBase = typeof(UI.IControls);

        foreach (var type in types)
        {
            if (type is null || type.IsAbstract) continue;

            if (typeof(Component).IsAssignableFrom(type))
            {
                // Skipping existing descriptors lets an earlier registration, with its own
                // lifetime or factory, take precedence; components become singletons, controls
                // transient.
                if (!Services.Any(d => d.ServiceType == type))
                    Services.AddSingleton(type);
            }
            else if (controlsBase.IsAssignableFrom(type))
            {
                if (!Services.Any(d => d.ServiceType == type))
                    Services.AddTransient(type);
            }
        }
    }

    // Registers keyed singleton services for each named object in the document.
    internal void AutoRegisterNamedObjects(RhinoDoc doc)
    {
        if (doc is null) return;

        var groups = new Dictionary<string, List<RhinoObject>>();
        foreach (var obj in doc.Objects)
        {
            if (obj is null) continue;
            var name = obj.Attributes?.Name;
            if (string.IsNullOrWhiteSpace(name)) continue;
            // The dictionary uses default ordinal comparison, so names differing only in case form
            // separate groups; blank names were skipped above.
            if (!groups.TryGetValue(name, out var list)) groups[name] = list = [];
            list.Add(obj);
        }

        foreach (var (name, objectsList) in groups)
        {
            // The array is captured here, so these registrations reflect the document as it was
            // when this method ran, not later edits.
            RhinoObject[] rhinoObjects  = objectsList.ToArray();

            Services.AddKeyedSingleton(typeof(RhinoObject), name, (_, _) => rhinoObjects[0]);
            Services.AddKeyedSingleton(typeof(RhinoObject[]), name, (_, _) => rhinoObjects);

            // Resolving this requires RhinoDoc and ObjectChangeHub to be registered;
            // GetRequiredService throws otherwise.
            Services.AddKeyedSingleton(typeof(RhinoInput), name,
                (sp, _) => new RhinoInput(name,
                    sp.GetRequiredService<RhinoDoc>(),
                    sp.GetRequiredService<ObjectChangeHub>()));

            Services.AddKeyedSingleton(typeof(RhinoInput[]), name, (sp, _) =>
            {
                var single = sp.GetRequiredKeyedService<RhinoInput>(name);
                var arr = new RhinoInput[rhinoObjects.Length];
                for (var i = 0; i < arr.Length; i++) arr[i] = single;
                return arr;
            });

            var geometries = rhinoObjects
                .Select(o => o.Geometry)
                .Where(g => g is not null)
                .ToArray();

            if (geometries.Length == 0) continue;

            var types = new HashSet<Type>();
            foreach (var g in geometries)
            {
                Type? t = g!.GetType();
                // Walks up from the concrete type while it is still a GeometryBase, e.g. a Brep
                // yields {Brep, GeometryBase}, so a name resolves by its exact geometry type or
                // any geometry base class.
                while (t is not null && typeof(GeometryBase).IsAssignableFrom(t))
                {
                    types.Add(t);
                    t = t.BaseType;
                }
            }

            foreach (var type in types)
            {
                // Filtering keeps document order, so the singular registration equals element 0 of
                // the array one. Example: a LineCurve and a Brep under one name give a Curve[]
                // with one entry and a GeometryBase[] with two.
                var matching = geometries.Where(g => type.IsInstanceOfType(g)).ToArray();

                Services.AddKeyedSingleton(type, name,
                    (_, _) => matching[0]);

                // A typed array is built so the service resolves as, say, Brep[] rather than
                // GeometryBase[] or object[].
                var typedArray = Array.CreateInstance(type, matching.Length);
                Array.Copy(matching, typedArray, matching.Length);
                Services.AddKeyedSingleton(type.MakeArrayType(), name,
                    (_, _) => typedArray);
            }
        }
    }
}
