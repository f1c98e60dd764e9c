// Stand-in for RhinoCommon's Rhino.Geometry.Mesh (the Rhino CAD host): vertices, triangle and quad faces,
// and a patch that is the fan of triangles of a closed polyline from its first point.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public struct MeshFace
    {
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }

        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        /// <summary>
        /// equal to C for a triangle
        /// </summary>
        public int D { get; set; }
    }

    public class MeshVertexList : List<Point3d>
    {
        public int Add(double x, double y, double z)
        {
            Add(new Point3d(x, y, z));
            return Count - 1;
        }
    }

    public class MeshFaceList : List<MeshFace>
    {
        public int AddFace(int a, int b, int c) { return AddFace(a, b, c, c); }

        public int AddFace(int a, int b, int c, int d)
        {
            Add(new MeshFace(a, b, c, d));
            return Count - 1;
        }
    }

    public class Mesh
    {
        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public MeshFaceList Faces { get; } = new MeshFaceList();

        /// <summary>
        /// the fan of triangles from the first point of the closed polyline (its last point repeats the first); the other arguments are not used
        /// </summary>
        public static Mesh CreatePatch(Polyline outerBoundary, double angleToleranceRadians, Surface pullbackSurface, IEnumerable<Curve> innerBoundaryCurves, IEnumerable<Curve> innerBothSideCurves, IEnumerable<Point3d> innerPoints, bool trimback, int divisions)
        {
            Mesh mesh = new Mesh();
            for (int i = 0; i < outerBoundary.Count - 1; i++)
                mesh.Vertices.Add(outerBoundary[i]);
            for (int i = 1; i < mesh.Vertices.Count - 1; i++)
                mesh.Faces.AddFace(0, i, i + 1);
            return mesh;
        }
    }
}
