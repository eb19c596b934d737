// Stand-in for Tekla Structures' Open API (Geometry3d), written for this project from its callers.
using System;

namespace Tekla.Structures.Geometry3d
{
    /// <summary>A point in model coordinates (mm).</summary>
    public class Point
    {
        public double X, Y, Z;
        public Point(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public class Vector : Point
    {
        public Vector(double x, double y, double z) : base(x, y, z) { }
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
    }

    public static class Distance
    {
        public static double PointToPoint(Point a, Point b) => new Vector(b.X - a.X, b.Y - a.Y, b.Z - a.Z).GetLength();
    }

    /// <summary>An axis-aligned box.</summary>
    public class AABB
    {
        public AABB(Point min, Point max) { MinPoint = min; MaxPoint = max; }
        public Point MinPoint { get; }
        public Point MaxPoint { get; }
    }
}
