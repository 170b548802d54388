// Stand-in for RhinoCommon's Rhino.Geometry, written for Rig's build and the stand-in host:
// every geometry is a set of points under a 4x4 Transform. Not Rhino's geometry kernel.
namespace Rhino.Geometry;

public struct Point3d
{
    public Point3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public static Point3d Origin => new Point3d(0, 0, 0);

    public override string ToString() => FormattableString.Invariant($"{X:0.###},{Y:0.###},{Z:0.###}");
}

/// <summary>A 4x4 row-major matrix acting on homogeneous points.</summary>
public readonly struct Transform : IEquatable<Transform>
{
    private readonly double[] _m; // null for default(Transform), the zero matrix

    private Transform(double[] m) => _m = m;

    public double this[int row, int column] => _m?[row * 4 + column] ?? 0;

    public static Transform Identity => Scale(Point3d.Origin, 1);

    public bool IsValid => _m == null || _m.All(double.IsFinite);

    public static Transform Translation(double dx, double dy, double dz)
    {
        var m = (double[])Identity._m.Clone();
        m[3] = dx;
        m[7] = dy;
        m[11] = dz;
        return new Transform(m);
    }

    public static Transform Scale(Point3d anchor, double scaleFactor)
    {
        var s = scaleFactor;
        return new Transform(new[]
        {
            s, 0, 0, anchor.X * (1 - s),
            0, s, 0, anchor.Y * (1 - s),
            0, 0, s, anchor.Z * (1 - s),
            0, 0, 0, 1,
        });
    }

    public static Transform operator *(Transform a, Transform b)
    {
        var m = new double[16];
        for (var r = 0; r < 4; r++)
            for (var c = 0; c < 4; c++)
                for (var k = 0; k < 4; k++)
                    m[r * 4 + c] += a[r, k] * b[k, c];
        return new Transform(m);
    }

    public static Point3d operator *(Transform t, Point3d p)
    {
        double Row(int r) => t[r, 0] * p.X + t[r, 1] * p.Y + t[r, 2] * p.Z + t[r, 3];
        var w = Row(3);
        return w == 0 ? new Point3d(Row(0), Row(1), Row(2)) : new Point3d(Row(0) / w, Row(1) / w, Row(2) / w);
    }

    public bool Equals(Transform other)
    {
        for (var i = 0; i < 16; i++)
            if (this[i / 4, i % 4] != other[i / 4, i % 4]) return false;
        return true;
    }

    public override bool Equals(object obj) => obj is Transform other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(this[0, 0], this[0, 3], this[1, 3], this[2, 3], this[3, 3]);
    public static bool operator ==(Transform a, Transform b) => a.Equals(b);
    public static bool operator !=(Transform a, Transform b) => !a.Equals(b);
}

public struct BoundingBox
{
    public BoundingBox(Point3d min, Point3d max)
    {
        Min = min;
        Max = max;
    }

    public BoundingBox(IEnumerable<Point3d> points)
    {
        this = Empty;
        foreach (var p in points)
            Union(new BoundingBox(p, p));
    }

    public static BoundingBox Empty => new BoundingBox(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));

    public Point3d Min { get; private set; }
    public Point3d Max { get; private set; }

    public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

    /// <summary>Grows this box to hold <paramref name="other"/>; an invalid box takes the other whole.</summary>
    public void Union(BoundingBox other)
    {
        if (!other.IsValid) return;
        if (!IsValid)
        {
            this = other;
            return;
        }
        Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
        Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
    }

    public override string ToString() => IsValid ? $"{Min} to {Max}" : "empty";
}

/// <summary>Geometry held as points; transforming moves every point, bounding boxes bound them.</summary>
public abstract class GeometryBase
{
    protected GeometryBase(params Point3d[] points) => Points = points;

    internal Point3d[] Points { get; private set; }

    public GeometryBase Duplicate()
    {
        var copy = (GeometryBase)MemberwiseClone();
        copy.Points = (Point3d[])Points.Clone();
        return copy;
    }

    public bool Transform(Transform xform)
    {
        for (var i = 0; i < Points.Length; i++)
            Points[i] = xform * Points[i];
        return true;
    }

    /// <summary>
    /// The accurate flag is ignored here, and the box always bounds the stored points exactly,
    /// whereas Rhino may return a looser box when accurate is false.
    /// </summary>
    public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Points);
}

public class Point : GeometryBase
{
    public Point(Point3d location) : base(location) { }

    public Point3d Location => Points[0];
}

public abstract class Curve : GeometryBase
{
    protected Curve(params Point3d[] points) : base(points) { }
}

public class LineCurve : Curve
{
    public LineCurve(Point3d from, Point3d to) : base(from, to) { }
}

public class PointCloud : GeometryBase { }

public class Brep : GeometryBase
{
    public Brep(params Point3d[] points) : base(points) { }
}

public class Mesh : GeometryBase { }

public class SubD : GeometryBase { }

public class Surface : GeometryBase
{
    public Brep ToBrep() => new Brep(Points);
}

public class TextDot : GeometryBase { }

public class Hatch : GeometryBase { }

public class AnnotationBase : GeometryBase { }

public class InstanceReferenceGeometry : GeometryBase
{
    /// <summary>
    /// This holds no points, so Transform leaves Xform unchanged here, whereas transforming an
    /// instance reference in Rhino multiplies the matrix into its transform.
    /// </summary>
    public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
    {
        ParentIdefId = instanceDefinitionId;
        Xform = transform;
    }

    public Guid ParentIdefId { get; }
    public Transform Xform { get; }
}
