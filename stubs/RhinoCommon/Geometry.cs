// Stand-in for RhinoCommon's Rhino.Geometry value types (the Rhino CAD host):
// points, vectors, lines, polylines, planes and transforms, with the members RoundedCorner calls.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public Point3d(Point3d point) : this(point.X, point.Y, point.Z) { }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        /// <summary>
        /// applies the transform to this point
        /// </summary>
        public void Transform(Transform xform)
        {
            double[,] m = xform.M;
            double x = X, y = Y, z = Z;
            // The matrix's bottom row is not used, so this stub never divides by w, unlike
            // RhinoCommon, which does for a projective transform; for rotations and plane-to-plane
            // maps the two agree.
            X = m[0, 0] * x + m[0, 1] * y + m[0, 2] * z + m[0, 3];
            Y = m[1, 0] * x + m[1, 1] * y + m[1, 2] * z + m[1, 3];
            Z = m[2, 0] * x + m[2, 1] * y + m[2, 2] * z + m[2, 3];
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
        }

        public static Point3d operator +(Point3d p, Vector3d v) { return new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z); }
        public static Point3d operator -(Point3d p, Vector3d v) { return new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z); }
        public static Vector3d operator -(Point3d a, Point3d b) { return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Point3d operator +(Point3d a, Point3d b) { return new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Point3d operator *(Point3d p, double t) { return new Point3d(p.X * t, p.Y * t, p.Z * t); }
        public static Point3d operator *(double t, Point3d p) { return p * t; }
        public static Point3d operator /(Point3d p, double t) { return new Point3d(p.X / t, p.Y / t, p.Z / t); }
        public static explicit operator Vector3d(Point3d p) { return new Vector3d(p.X, p.Y, p.Z); }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }

        /// <summary>
        /// scales the vector to length 1; false, and unchanged, for the zero vector
        /// </summary>
        public bool Unitize()
        {
            double length = Length;
            if (length == 0)
                return false;
            X /= length; Y /= length; Z /= length;
            return true;
        }

        /// <summary>
        /// applies the linear part of the transform to this vector
        /// </summary>
        public void Transform(Transform xform)
        {
            double[,] m = xform.M;
            double x = X, y = Y, z = Z;
            X = m[0, 0] * x + m[0, 1] * y + m[0, 2] * z;
            Y = m[1, 0] * x + m[1, 1] * y + m[1, 2] * z;
            Z = m[2, 0] * x + m[2, 1] * y + m[2, 2] * z;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        /// <summary>
        /// the dot product
        /// </summary>
        public static double Multiply(Vector3d a, Vector3d b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }

        public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vector3d operator -(Vector3d v) { return new Vector3d(-v.X, -v.Y, -v.Z); }
        public static Vector3d operator *(Vector3d v, double t) { return new Vector3d(v.X * t, v.Y * t, v.Z * t); }
        public static Vector3d operator *(double t, Vector3d v) { return v * t; }
        public static Vector3d operator /(Vector3d v, double t) { return new Vector3d(v.X / t, v.Y / t, v.Z / t); }
    }

    public struct Line
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }

        public Line(Point3d start, Vector3d span) : this(start, start + span) { }

        public Line(Point3d start, Vector3d direction, double length) : this(start, direction * (length / direction.Length)) { }

        public Point3d From { get; set; }
        public Point3d To { get; set; }

        public Point3d PointAt(double t) { return From + t * (To - From); }
    }

    public class Polyline : List<Point3d>
    {
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
    }

    public struct Plane
    {
        public Plane(Point3d origin, Point3d xPoint, Point3d yPoint)
        {
            Vector3d x = xPoint - origin;
            x.Unitize();
            Vector3d y = yPoint - origin;
            y -= Vector3d.Multiply(y, x) * x;
            y.Unitize();
            Origin = origin;
            XAxis = x;
            YAxis = y;
            ZAxis = Vector3d.CrossProduct(x, y);
        }

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
    }

    public struct Transform
    {
        /// <summary>
        /// the 4x4 matrix, acting on column vectors (x, y, z, 1)
        /// </summary>
        public double[,] M { get; private set; }

        /// <summary>
        /// rotation by angleRadians about the world Z axis through center
        /// </summary>
        public static Transform Rotation(double angleRadians, Point3d center)
        {
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians);
            return new Transform { M = new double[,] {
                { c, -s, 0, center.X - c * center.X + s * center.Y },
                { s, c, 0, center.Y - s * center.X - c * center.Y },
                { 0, 0, 1, 0 },
                { 0, 0, 0, 1 } } };
        }

        /// <summary>
        /// takes the origin and axes of plane from onto those of plane to
        /// </summary>
        public static Transform PlaneToPlane(Plane from, Plane to)
        {
            Vector3d[] a = { from.XAxis, from.YAxis, from.ZAxis };
            Vector3d[] b = { to.XAxis, to.YAxis, to.ZAxis };
            double[,] m = new double[4, 4];
            m[3, 3] = 1;
            for (int k = 0; k < 3; k++)
            {
                double[] bk = { b[k].X, b[k].Y, b[k].Z };
                double[] ak = { a[k].X, a[k].Y, a[k].Z };
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        m[i, j] += bk[i] * ak[j];
            }
            double[] o = { from.Origin.X, from.Origin.Y, from.Origin.Z };
            double[] t = { to.Origin.X, to.Origin.Y, to.Origin.Z };
            for (int i = 0; i < 3; i++)
                m[i, 3] = t[i] - m[i, 0] * o[0] - m[i, 1] * o[1] - m[i, 2] * o[2];
            return new Transform { M = m };
        }
    }
}
