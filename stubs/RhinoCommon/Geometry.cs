// Stand-in for Rhino 8's RhinoCommon (no registry serves it): points, vectors, bounding boxes, and
// the two kinds of geometry the stand-in document holds, a point and a line curve.
namespace Rhino.Geometry;

/// <summary>
/// Coordinates are read-only and there is no arithmetic, unlike RhinoCommon's Point3d, whose X, Y
/// and Z can be set.
/// </summary>
public struct Point3d(double x, double y, double z)
{
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Z { get; } = z;

    public static explicit operator Point3d(Vector3d v) => new(v.X, v.Y, v.Z);
}

public struct Vector3d(double x, double y, double z)
{
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Z { get; } = z;
}

public struct BoundingBox(Point3d min, Point3d max)
{
    public static BoundingBox Empty => new(
        new Point3d(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity),
        new Point3d(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity));

    public Point3d Min { get; private set; } = min;
    public Point3d Max { get; private set; } = max;
    public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
    public Point3d Center => new((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);

    public void Union(BoundingBox other)
    {
        Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
        Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
    }
}

public abstract class GeometryBase
{
    public abstract BoundingBox GetBoundingBox(bool accurate);
}

public class Point(Point3d location) : GeometryBase
{
    public override BoundingBox GetBoundingBox(bool accurate) => new(location, location);
}

public class LineCurve(Point3d from, Point3d to) : GeometryBase
{
    public override BoundingBox GetBoundingBox(bool accurate)
    {
        var box = new BoundingBox(from, from);
        box.Union(new BoundingBox(to, to));
        return box;
    }
}
