// Stand-in for RhinoCommon's Rhino.Display, written for Rig's build and the stand-in host:
// enabled conduits draw into a DisplayPipeline that writes each draw call into the viewport's
// frame (see ViewTable.Redraw). Not Rhino's display pipeline.
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display;

public class DisplayConduit
{
    private static readonly List<DisplayConduit> s_enabled = new();
    private bool _enabled;

    internal static DisplayConduit[] EnabledConduits
    {
        get { lock (s_enabled) return s_enabled.ToArray(); }
    }

    /// <summary>Enabling registers the conduit with every view's redraw.</summary>
    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            lock (s_enabled)
            {
                if (value) s_enabled.Add(this);
                else s_enabled.Remove(this);
            }
        }
    }

    protected internal virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }

    protected internal virtual void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e) { }

    protected internal virtual void PostDrawObjects(DrawEventArgs e) { }
}

public class CalculateBoundingBoxEventArgs : EventArgs
{
    private BoundingBox _boundingBox = BoundingBox.Empty;

    public BoundingBox BoundingBox => _boundingBox;

    public void IncludeBoundingBox(BoundingBox box) => _boundingBox.Union(box);
}

public class DrawEventArgs : EventArgs
{
    internal DrawEventArgs(DisplayPipeline display) => Display = display;

    public DisplayPipeline Display { get; }
}

public class DisplayPipelineAttributes
{
    /// <summary>False: the stand-in viewport shows wireframe.</summary>
    public bool ShadingEnabled { get; set; }
}

public enum PointStyle
{
    Simple,
}

public class DisplayMaterial
{
    public DisplayMaterial(Material material)
    {
        Diffuse = material.DiffuseColor;
        Transparency = material.Transparency;
    }

    public Color Diffuse { get; }
    public double Transparency { get; }
}

/// <summary>Writes every draw call, with the bounding box of what it drew and its colour, into the frame.</summary>
public class DisplayPipeline
{
    private readonly List<string> _drawn = new();

    public DisplayPipelineAttributes DisplayPipelineAttributes { get; } = new();

    /// <summary>The frame: one line per draw call.</summary>
    public IReadOnlyList<string> Drawn => _drawn;

    /// <summary>What the conduits reported in CalculateBoundingBox for this frame.</summary>
    public BoundingBox BoundingBox { get; internal set; } = BoundingBox.Empty;

    private void Record(string call, BoundingBox box, Color color)
        => _drawn.Add($"{call} {box} colour {color.R},{color.G},{color.B}");

    private void Record(string call, GeometryBase geometry, Color color)
        => Record(call, geometry.GetBoundingBox(true), color);

    /// <summary>
    /// This stub keeps only the call name, the bounding box of what was drawn and the red, green
    /// and blue of one colour. A point is recorded as a zero-size box. Thickness, point style,
    /// radius, wire density and a dot's text and border colours are ignored, whereas Rhino draws
    /// with them.
    /// </summary>
    public void DrawCurve(Curve curve, Color color, int thickness) => Record("Curve", curve, color);
    public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) => Record("Point", new BoundingBox(point, point), color);
    public void DrawPointCloud(PointCloud cloud, float size, Color color) => Record("PointCloud", cloud, color);
    public void DrawBrepWires(Brep brep, Color color, int wireDensity) => Record("BrepWires", brep, color);
    public void DrawMeshWires(Mesh mesh, Color color) => Record("MeshWires", mesh, color);
    public void DrawSubDWires(SubD subd, Color color, float thickness) => Record("SubDWires", subd, color);
    public void DrawDot(TextDot dot, Color fillColor, Color textColor, Color borderColor) => Record("Dot", dot, fillColor);
    public void DrawHatch(Hatch hatch, Color hatchColor, Color boundaryColor) => Record("Hatch", hatch, hatchColor);
    public void DrawAnnotation(AnnotationBase annotation, Color color) => Record("Annotation", annotation, color);
    public void DrawBox(BoundingBox box, Color color) => Record("Box", box, color);
    public void DrawBrepShaded(Brep brep, DisplayMaterial material) => Record("BrepShaded", brep, material.Diffuse);
    public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => Record("MeshShaded", mesh, material.Diffuse);
    public void DrawSubDShaded(SubD subd, DisplayMaterial material) => Record("SubDShaded", subd, material.Diffuse);
}

public class RhinoPageView
{
    internal RhinoPageView(string pageName) => PageName = pageName;

    public string PageName { get; }
}
