namespace Rig;

/// <summary>
/// Base class for Rig components, constructed through DI.
/// Constructor injection works like any service.
/// </summary>
public abstract class Component
{
    /// <summary>Records this component with the active RegistrationScope.</summary>
    protected Component() => RegistrationScope.Register(this);

    /// <summary>Called once after construction completes.</summary>
    public virtual void Initialize() { }

    /// <summary>Called by ChangeTracker when a component is removed from
    /// the collection. Clean up any lifecycle-scoped resources here:
    /// geometry handles, event subscriptions, external resources.</summary>
    public virtual void Destroy() { }

    /// <summary>
    /// The current document's absolute tolerance (model units), or 0 when no document is active.
    /// </summary>
    public static double AbsoluteTolerance => Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0;

    /// <summary>
    /// The current document's angle tolerance in degrees, or 0 when no document is active.
    /// </summary>
    public static double AngleToleranceDegrees => Rhino.RhinoDoc.ActiveDoc?.ModelAngleToleranceDegrees ?? 0;
}
