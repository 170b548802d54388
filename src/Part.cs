using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rig;

// A component that represents a piece of Rhino geometry with optional
// spatial and attribute metadata. Parts can be registered with a
// PartArray to group and track them together.
public abstract class Part : Component
{
    public abstract Computed<GeometryBase> Geometry { get; }

    /// <summary>
    /// When not overridden, both members return null, so callers must check before use.
    /// </summary>
    public virtual Computed<Transform>        Transform  => null!;
    public virtual Computed<ObjectAttributes>? Attributes => null;
}
