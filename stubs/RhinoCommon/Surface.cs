// Stand-in for RhinoCommon's Rhino.Geometry surfaces and curves (the Rhino CAD host).
// It fits nothing: a NurbsSurface keeps the points it is made from as its point grid.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class Curve
    {
    }

    public class Surface
    {
    }

    public class NurbsSurface : Surface
    {
        /// <summary>
        /// the point grid, Points[u, v]
        /// </summary>
        public Point3d[,] Points { get; private set; }

        /// <summary>
        /// keeps the points, given row by row in u, as a uCount x vCount grid; degrees and closure are not used
        /// </summary>
        public static NurbsSurface CreateThroughPoints(IEnumerable<Point3d> points, int uCount, int vCount, int uDegree, int vDegree, bool uClosed, bool vClosed)
        {
            Point3d[] p = points.ToArray();
            NurbsSurface surface = new NurbsSurface { Points = new Point3d[uCount, vCount] };
            for (int u = 0; u < uCount; u++)
                for (int v = 0; v < vCount; v++)
                    surface.Points[u, v] = p[u * vCount + v];
            return surface;
        }

        /// <summary>
        /// a three-cornered patch: a 2 x 2 grid whose last corner repeats c
        /// </summary>
        public static NurbsSurface CreateFromCorners(Point3d a, Point3d b, Point3d c)
        {
            return CreateThroughPoints(new[] { a, b, c, c }, 2, 2, 1, 1, false, false);
        }
    }
}
