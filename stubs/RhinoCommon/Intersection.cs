// Stand-in for RhinoCommon's Rhino.Geometry.Intersect.Intersection (the Rhino CAD host): line-line and line-plane.
using System;

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>
        /// parameters of the closest points of the two lines; false where they are parallel,
        /// or where tolerance > 0 and the closest points lie farther apart than tolerance
        /// </summary>
        public static bool LineLine(Line lineA, Line lineB, out double a, out double b, double tolerance, bool finiteSegments)
        {
            Vector3d u = lineA.To - lineA.From, v = lineB.To - lineB.From, w = lineA.From - lineB.From;
            double uu = Vector3d.Multiply(u, u), uv = Vector3d.Multiply(u, v), vv = Vector3d.Multiply(v, v);
            double uw = Vector3d.Multiply(u, w), vw = Vector3d.Multiply(v, w);
            double denominator = uu * vv - uv * uv;
            a = b = 0;
            if (denominator <= 1e-12 * uu * vv)
                return false;
            a = (uv * vw - vv * uw) / denominator;
            b = (uu * vw - uv * uw) / denominator;
            if (finiteSegments)
            {
                a = Math.Max(0, Math.Min(1, a));
                b = Math.Max(0, Math.Min(1, b));
            }
            return tolerance <= 0 || (lineA.PointAt(a) - lineB.PointAt(b)).Length <= tolerance;
        }

        /// <summary>
        /// parameter of the line where it meets the plane; false where they are parallel
        /// </summary>
        public static bool LinePlane(Line line, Plane plane, out double lineParameter)
        {
            double denominator = Vector3d.Multiply(plane.ZAxis, line.To - line.From);
            lineParameter = 0;
            if (Math.Abs(denominator) <= 1e-12)
                return false;
            lineParameter = Vector3d.Multiply(plane.ZAxis, plane.Origin - line.From) / denominator;
            return true;
        }
    }
}
