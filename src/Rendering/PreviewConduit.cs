/*
 * Draws a set of parts as temporary viewport geometry that is never added to the document, keeping
 * transformed copies between updates. SetItems rebuilds the display list and one combined bounding
 * box from the parts, working out each part's color and display material from its attributes and
 * the document. Parts not marked dirty reuse geometry cached by the previous call. The draw
 * overrides then read that list: the bounding-box callbacks report the stored box, and
 * PostDrawObjects draws opaque shaded items, then transparent shaded ones, then wires for every
 * item. The document given to SetItems is kept so block instances can be exploded at draw time.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rig.Rendering;

internal sealed class PreviewConduit : DisplayConduit
{
    /// <summary>
    /// Display list, rebuilt from scratch by each SetItems call in the order the parts are
    /// enumerated and read by PostDrawObjects.
    /// </summary>
    private readonly List<DisplayItem> _items = [];
    /// <summary>
    /// Keyed by reference identity, not Part equality, so two equal but distinct parts get separate
    /// entries. It is replaced as a whole at the end of SetItems, so parts missing from the latest
    /// call drop out of it.
    /// </summary>
    private Dictionary<Part, CacheEntry> _cache = new(ReferenceComparer<Part>.Instance);
    /// <summary>
    /// Reset to Empty on each SetItems call and widened by every valid item box; IncludeBounds
    /// ignores it while it is still invalid.
    /// </summary>
    private BoundingBox _boundingBox = BoundingBox.Empty;
    /// <summary>
    /// Kept from the last SetItems call so ExplodeInstance can look up block definitions while
    /// drawing.
    /// </summary>
    private RhinoDoc _doc;

    private static readonly Microsoft.Extensions.Logging.ILogger<PreviewConduit> _logger =
        Logging.Log.For<PreviewConduit>();

    /// <summary>
    /// A null dirty means a full rebuild in which every part is treated as dirty. A non-null but
    /// empty collection means incremental with nothing dirty: if part A is cached its source is
    /// reused, and if part B is not cached its geometry is fetched fresh.
    /// </summary>
    public void SetItems(RhinoDoc doc, IEnumerable<Part> components, IReadOnlyCollection<Part> dirty = null)
    {
        var sw = Stopwatch.StartNew();

        _items.Clear();
        _boundingBox = BoundingBox.Empty;
        _doc = doc;

        bool incremental = dirty != null;
        // Stays null for an empty dirty collection, so in incremental mode isDirty comes out false
        // for every part.
        var dirtySet = dirty != null && dirty.Count > 0 ? new HashSet<Part>(dirty, ReferenceComparer<Part>.Instance) : null;
        var next = new Dictionary<Part, CacheEntry>(ReferenceComparer<Part>.Instance);
        int reused = 0, retransformed = 0;

        foreach (var part in components)
        {
            // Null parts get no display item and no cache entry.
            if (part == null) continue;

            bool isDirty = !incremental || (dirtySet != null && dirtySet.Contains(part));

            // Resolve geometry — if part isn't dirty, match by identity to cached source so we reuse the
            // transformed instance. Otherwise pull from the getter fresh.
            GeometryBase source;
            bool reuseGeometry = false;
            if (!isDirty && _cache.TryGetValue(part, out var cached) && cached.Source != null)
            {
                source = cached.Source;
                reuseGeometry = true;
            }
            else
            {
                // If the getter throws or returns null, the part is skipped entirely: no item, no
                // bounding-box contribution and no cache entry, so the next call fetches it again.
                try { source = part.Geometry?.Value; }
                catch (Exception ex) { _logger.LogDebug(ex, "[Preview] Geometry getter threw; skipping"); continue; }
                if (source == null) continue;
            }

            var attributes = part.Attributes?.Value;
            var color = ResolveColor(doc, attributes);
            var material = ResolveMaterial(doc, attributes);

            // A missing transform counts as identity. An invalid transform makes needsTransform
            // false, so the source is shown untransformed.
            var transform = part.Transform?.Value ?? Transform.Identity;
            bool needsTransform = transform.IsValid && transform != Transform.Identity;

            GeometryBase geometry;
            // Reuse also requires the exact transform stored in the cache. A clean part whose
            // transform changed falls through to the duplicate branch and is counted as
            // retransformed. A null Transformed means the cached entry was untransformed, so the
            // source itself is shown.
            if (reuseGeometry && _cache.TryGetValue(part, out var cachedEntry) && cachedEntry.Transform == transform)
            {
                geometry = cachedEntry.Transformed ?? source; // cached transform result or identity reuse
                reused++;
            }
            else if (needsTransform)
            {
                // Duplicate first so the transform does not move the source, which may be shared
                // with the part's getter or held in the cache.
                geometry = source.Duplicate();
                geometry.Transform(transform);
                if (reuseGeometry) retransformed++;
            }
            else
            {
                // With no transform, the source instance itself is displayed without a copy.
                geometry = source;
            }

            _items.Add(new DisplayItem(geometry, color, material));
            // If the same part appears twice in components, both copies get display items but only
            // the last cache entry is kept.
            next[part] = new CacheEntry
            {
                Source = source,
                Transform = transform,
                Transformed = needsTransform ? geometry : null,
                Color = color,
                Material = material
            };

            // A box that comes back invalid, for example from degenerate geometry, is left out of
            // the union.
            var bbox = geometry.GetBoundingBox(true);
            if (bbox.IsValid) _boundingBox.Union(bbox);
        }

        _cache = next;
        sw.Stop();
        _logger.LogDebug(
            "[Preview] SetItems completed: {Count} items in {ElapsedMs}ms (reused={Reused} retransformed={Retransformed})",
            _items.Count, sw.ElapsedMilliseconds, reused, retransformed);
    }

    /// <summary>
    /// Both the normal and the zoom-extents callbacks report the same box, so zoom extents frames
    /// the preview as well as the document.
    /// </summary>
    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        IncludeBounds(e);
    }

    protected override void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e)
    {
        IncludeBounds(e);
    }

    private void IncludeBounds(CalculateBoundingBoxEventArgs e)
    {
        // No box is reported while disabled, with no items, or when no item produced a valid box.
        if (!Enabled || _items.Count == 0 || !_boundingBox.IsValid)
        {
            return;
        }

        e.IncludeBoundingBox(_boundingBox);
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        if (!Enabled || _items.Count == 0)
        {
            return;
        }

        // Shaded passes run only in shading display modes. Opaque items are drawn before
        // transparent ones so transparent surfaces blend over geometry already drawn.
        if (e.Display.DisplayPipelineAttributes.ShadingEnabled)
        {
            foreach (var item in _items)
            {
                if (item.Material.Transparency <= 0) DrawShaded(e.Display, item);
            }
            foreach (var item in _items)
            {
                if (item.Material.Transparency > 0) DrawShaded(e.Display, item);
            }
        }

        // Wires are drawn for every item whatever the display mode, after any shading.
        foreach (var item in _items)
        {
            DrawWires(e.Display, item.Geometry, item.Color);
        }
    }

    /// <summary>
    /// Dispatches on the runtime geometry type. Surfaces are converted to a Brep on every draw,
    /// block instances recurse through their exploded children, and any unlisted type falls back to
    /// an outline of its bounding box.
    /// </summary>
    private void DrawWires(DisplayPipeline display, GeometryBase geometry, System.Drawing.Color color)
    {
        switch (geometry)
        {
            case Curve curve:
                display.DrawCurve(curve, color, 2);
                break;
            case Point point:
                display.DrawPoint(point.Location, PointStyle.Simple, 3, color);
                break;
            case PointCloud pointCloud:
                display.DrawPointCloud(pointCloud, 3, color);
                break;
            case Brep brep:
                display.DrawBrepWires(brep, color, 2);
                break;
            case Mesh mesh:
                display.DrawMeshWires(mesh, color);
                break;
            case SubD subD:
                display.DrawSubDWires(subD, color, 2);
                break;
            case Surface surface:
                var surfaceBrep = surface.ToBrep();
                if (surfaceBrep != null) display.DrawBrepWires(surfaceBrep, color, 2);
                break;
            case TextDot textDot:
                display.DrawDot(textDot, color, System.Drawing.Color.White, color);
                break;
            case Hatch hatch:
                display.DrawHatch(hatch, color, color);
                break;
            case AnnotationBase annotation:
                display.DrawAnnotation(annotation, color);
                break;
            case InstanceReferenceGeometry iref:
                // Children are drawn in the instance's color, not their own, and nested instances
                // recurse again.
                foreach (var child in ExplodeInstance(iref))
                {
                    DrawWires(display, child, color);
                }
                break;
            default:
                var bbox = geometry.GetBoundingBox(true);
                if (bbox.IsValid)
                {
                    display.DrawBox(bbox, color);
                }
                break;
        }
    }

    private void DrawShaded(DisplayPipeline display, DisplayItem item)
    {
        DrawShaded(display, item.Geometry, item.Material);
    }

    /// <summary>
    /// Only Brep, Mesh, SubD, Surface and instance geometry are shaded; curves, points, dots,
    /// hatches and annotations appear only through DrawWires.
    /// </summary>
    private void DrawShaded(DisplayPipeline display, GeometryBase geometry, DisplayMaterial material)
    {
        switch (geometry)
        {
            case Brep brep:
                display.DrawBrepShaded(brep, material);
                break;
            case Mesh mesh:
                display.DrawMeshShaded(mesh, material);
                break;
            case SubD subD:
                display.DrawSubDShaded(subD, material);
                break;
            case Surface surface:
                var surfaceBrep = surface.ToBrep();
                if (surfaceBrep != null) display.DrawBrepShaded(surfaceBrep, material);
                break;
            case InstanceReferenceGeometry iref:
                foreach (var child in ExplodeInstance(iref))
                {
                    DrawShaded(display, child, material);
                }
                break;
        }
    }

    /// <summary>
    /// Lazily yields copies of the definition's objects, each moved by the instance transform so
    /// the definition geometry itself is left unchanged. With no stored document or an unknown
    /// definition id it yields nothing. This runs on every draw pass, so copies are made each
    /// frame.
    /// </summary>
    private IEnumerable<GeometryBase> ExplodeInstance(InstanceReferenceGeometry iref)
    {
        var definition = _doc?.InstanceDefinitions?.FindId(iref.ParentIdefId);
        if (definition == null)
        {
            yield break;
        }

        foreach (var childObject in definition.GetObjects())
        {
            var childGeometry = childObject?.Geometry;
            if (childGeometry == null)
            {
                continue;
            }

            var transformed = childGeometry.Duplicate();
            transformed.Transform(iref.Xform);
            yield return transformed;
        }
    }

    /// <summary>
    /// Null attributes give the active layer color. Layer and material sources fall back to
    /// ObjectColor when the index is out of range or the entry is null, and any other source uses
    /// ObjectColor directly.
    /// </summary>
    private static System.Drawing.Color ResolveColor(RhinoDoc doc, ObjectAttributes attributes)
    {
        if (attributes == null)
        {
            return ActiveLayerColor(doc);
        }

        switch (attributes.ColorSource)
        {
            case ObjectColorSource.ColorFromObject:
                return attributes.ObjectColor;

            case ObjectColorSource.ColorFromLayer:
                var layerIndex = attributes.LayerIndex;
                if (doc?.Layers != null && layerIndex >= 0 && layerIndex < doc.Layers.Count)
                {
                    var layer = doc.Layers[layerIndex];
                    if (layer != null)
                    {
                        return layer.Color;
                    }
                }
                return attributes.ObjectColor;

            case ObjectColorSource.ColorFromMaterial:
                var materialIndex = attributes.MaterialIndex;
                if (doc?.Materials != null && materialIndex >= 0 && materialIndex < doc.Materials.Count)
                {
                    var material = doc.Materials[materialIndex];
                    if (material != null)
                    {
                        return material.DiffuseColor;
                    }
                }
                return attributes.ObjectColor;

            default:
                return attributes.ObjectColor;
        }
    }

    /// <summary>
    /// Only layer and object material sources are looked up, the layer route going through the
    /// layer's render material index. Any other source, a null document or attributes, or an
    /// out-of-range index such as -1 gives a display material built from the default material.
    /// </summary>
    private static DisplayMaterial ResolveMaterial(RhinoDoc doc, ObjectAttributes attributes)
    {
        Material material = null;

        if (attributes != null && doc != null)
        {
            switch (attributes.MaterialSource)
            {
                case ObjectMaterialSource.MaterialFromLayer:
                    var layerIndex = attributes.LayerIndex;
                    if (doc.Layers != null && layerIndex >= 0 && layerIndex < doc.Layers.Count)
                    {
                        var layer = doc.Layers[layerIndex];
                        if (layer != null)
                        {
                            var matIndex = layer.RenderMaterialIndex;
                            if (matIndex >= 0 && doc.Materials != null && matIndex < doc.Materials.Count)
                            {
                                material = doc.Materials[matIndex];
                            }
                        }
                    }
                    break;

                case ObjectMaterialSource.MaterialFromObject:
                    var materialIndex = attributes.MaterialIndex;
                    if (materialIndex >= 0 && doc.Materials != null && materialIndex < doc.Materials.Count)
                    {
                        material = doc.Materials[materialIndex];
                    }
                    break;
            }
        }

        if (material == null)
        {
            return new DisplayMaterial(Material.DefaultMaterial);
        }

        return new DisplayMaterial(material);
    }

    /// <summary>
    /// Falls back to DodgerBlue when the document has no layer table, the current index is out of
    /// range, or the layer is null.
    /// </summary>
    private static System.Drawing.Color ActiveLayerColor(RhinoDoc doc)
    {
        if (doc?.Layers == null)
        {
            return System.Drawing.Color.DodgerBlue;
        }

        var index = doc.Layers.CurrentLayerIndex;
        if (index < 0 || index >= doc.Layers.Count)
        {
            return System.Drawing.Color.DodgerBlue;
        }

        return doc.Layers[index]?.Color ?? System.Drawing.Color.DodgerBlue;
    }

    private readonly record struct DisplayItem(GeometryBase Geometry, System.Drawing.Color Color, DisplayMaterial Material);

    /// <summary>
    /// Per-part state from the last SetItems call, used to decide whether a clean part's source and
    /// transformed copy can be reused.
    /// </summary>
    private sealed class CacheEntry
    {
        public GeometryBase Source;
        public Transform Transform;
        public GeometryBase Transformed; // null when identity — reused as Source
        public System.Drawing.Color Color;
        public DisplayMaterial Material;
    }
}
