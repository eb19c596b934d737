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

    /// <summary>A transformation between two coordinate systems: an origin and three axes.</summary>
    public class Matrix
    {
        readonly Point _o;
        readonly Vector _x, _y, _z;
        internal Matrix(Point origin, Vector axisX, Vector axisY, Vector axisZ) { _o = origin; _x = axisX; _y = axisY; _z = axisZ; }

        /// <summary>The point given in the first system, in the second one.</summary>
        public Point Transform(Point p) => new Point(
            _o.X + p.X * _x.X + p.Y * _y.X + p.Z * _z.X,
            _o.Y + p.X * _x.Y + p.Y * _y.Y + p.Z * _z.Y,
            _o.Z + p.X * _x.Z + p.Y * _y.Z + p.Z * _z.Z);
    }

    /// <summary>An axis-aligned box.</summary>
    public class AABB
    {
        public AABB(Point min, Point max) { MinPoint = min; MaxPoint = max; }
        public Point MinPoint { get; }
        public Point MaxPoint { get; }
    }
}
