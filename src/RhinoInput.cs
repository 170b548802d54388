using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rig;

// A reactive component that surfaces a named object from the active RhinoDoc.
// Query members (Object, Objects, Geometries) read an internal signal, so the
// Tracker records them as a dependency of the calling computation and callers
// re-run when a matching object is added, modified, or removed — no manual
// Attach/Invalidate needed.
//
// Registered by ModelBuilder.AutoRegisterNamedObjects as a keyed singleton:
//   keyed RhinoInput                    → RhinoInput   (single, backed by the named object)
//   keyed RhinoInput[]                  → RhinoInput[] (one entry per object with that name)
//   keyed RhinoObject                   → first object
//   keyed RhinoObject[]                 → all objects
//   keyed {GeometryType}               → first geometry
//   keyed {GeometryType}[]             → all geometries
//
// Singular {Type} entries always return the same geometry as {Type}[][0].
public class RhinoInput : Component
{
    private readonly string           _name;
    private readonly RhinoDoc         _doc;
    private readonly IDisposable      _subscription;
    /// <summary>
    /// Only the fact that this changes matters; each bump makes readers re-run.
    /// </summary>
    private readonly Signal<int>      _version = new(0);

    public RhinoInput(string name, RhinoDoc doc, ObjectChangeHub hub)
    {
        _name         = name ?? throw new ArgumentNullException(nameof(name));
        _doc          = doc;
        // With a null hub nothing is subscribed and the field stays null.
        _subscription = hub?.Subscribe(_name, OnDocumentChanged)!;
    }

    protected string Name => _name;

    // First object in the document with this name (excluding reference-linked objects).
    // Reads _version so any computation that touches this property re-runs on changes.
    public RhinoObject? Object
    {
        // This read comes before the query so the dependency is recorded even when nothing
        // matches.
        get { _ = _version.Value; return FindAll().FirstOrDefault(); }
    }

    public RhinoObject[] Objects
    {
        get { _ = _version.Value; return FindAll(); }
    }

    // Geometries of all objects with this name that are of type T; others are skipped.
    public T[] Geometries<T>() where T : GeometryBase
    {
        // Objects whose geometry is not a T are dropped, so this can be shorter than Objects.
        _ = _version.Value;
        return FindAll()
            .Select(o => o.Geometry)
            .OfType<T>()
            .ToArray();
    }

    /// <summary>
    /// Each notification produces a new number, so Signal's equality check never suppresses it.
    /// </summary>
    private void OnDocumentChanged() => _version.Value++;

    private RhinoObject[] FindAll()
    {
        // With no document, every query returns empty.
        if (_doc is null) return [];
        return _doc.Objects
            .GetObjectList(new ObjectEnumeratorSettings())
            .Where(obj => obj.Attributes.Name == _name && !obj.IsReference)
            .ToArray();
    }
}
