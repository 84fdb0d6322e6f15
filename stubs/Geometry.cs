// Stands in for AutoCAD's Autodesk.AutoCAD.Geometry: the points, vectors and extents that the plug-in uses.
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Point3d TransformBy(Matrix3d matrix) => new Point3d(X + matrix.Offset.X, Y + matrix.Offset.Y, Z + matrix.Offset.Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    /// <summary>The stand-in's matrices are displacements only: the one kind that the plug-in makes.</summary>
    public struct Matrix3d
    {
        internal Vector3d Offset { get; private set; }
        public static Matrix3d Displacement(Vector3d vector) => new Matrix3d { Offset = vector };
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
    }
}
