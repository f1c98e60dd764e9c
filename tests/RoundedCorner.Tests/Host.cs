using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.Geometry;

namespace RoundedCorner.Tests
{
    /// <summary>
    /// joins the component as the example does: inputs set on it, a solution run, outputs read
    /// </summary>
    public static class Host
    {
        public static Mesh MakeMesh(double[,] vertices, params int[][] faces)
        {
            Mesh mesh = new Mesh();
            for (int i = 0; i < vertices.GetLength(0); i++)
                mesh.Vertices.Add(vertices[i, 0], vertices[i, 1], vertices[i, 2]);
            foreach (int[] f in faces)
            {
                // Three indices give a triangle. Any other length uses the first four, so indices
                // past the fourth are dropped.
                if (f.Length == 3)
                    mesh.Faces.AddFace(f[0], f[1], f[2]);
                else
                    mesh.Faces.AddFace(f[0], f[1], f[2], f[3]);
            }
            return mesh;
        }

        public static readonly double[,] CubeVertices = { { 0, 0, 0 }, { 1, 0, 0 }, { 1, 1, 0 }, { 0, 1, 0 }, { 0, 0, 1 }, { 1, 0, 1 }, { 1, 1, 1 }, { 0, 1, 1 } };
        /// <summary>
        /// Each face is wound so that its right-hand normal points out of the cube. For example, 0,
        /// 3, 2, 1 gives (0, 0, -1) for the bottom. Index 1 is the top, which OpenBox leaves out.
        /// </summary>
        public static readonly int[][] CubeFaces = { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };

        public static Mesh Cube() { return MakeMesh(CubeVertices, CubeFaces); }

        /// <summary>
        /// the regular octahedron with its vertices on the axes at distance 1 from the origin
        /// </summary>
        public static Mesh Octahedron()
        {
            double[,] vertices = { { 1, 0, 0 }, { 0, 1, 0 }, { -1, 0, 0 }, { 0, -1, 0 }, { 0, 0, 1 }, { 0, 0, -1 } };
            return MakeMesh(vertices, new[] { 0, 1, 4 }, new[] { 1, 2, 4 }, new[] { 2, 3, 4 }, new[] { 3, 0, 4 }, new[] { 1, 0, 5 }, new[] { 2, 1, 5 }, new[] { 3, 2, 5 }, new[] { 0, 3, 5 });
        }

        /// <summary>
        /// the unit cube without its top face
        /// </summary>
        public static Mesh OpenBox() { return MakeMesh(CubeVertices, CubeFaces.Where((f, i) => i != 1).ToArray()); }

        /// <summary>
        /// the outputs of one solution: vertex normals, rounded cylinders, trimmed faces, points; log holds the command line
        /// </summary>
        public static List<object>[] Run(Mesh mesh, int option, double radius, double depth, int verbosity, out string log)
        {
            RoundedCornerComponent component = new RoundedCornerComponent();
            // The order must match the component's inputs: mesh, option, radius, depth, verbosity.
            object[] inputs = { mesh, option, radius, depth, verbosity };
            for (int i = 0; i < inputs.Length; i++)
                component.Params.Input[i].Data.Add(inputs[i]);
            // The RhinoApp stub writes to Console, so the command line is caught by swapping
            // standard output.
            TextWriter console = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                component.ComputeData();
            }
            finally
            {
                // This is restored in finally so that a solution that throws still gives later
                // tests their console back.
                Console.SetOut(console);
            }
            log = writer.ToString();
            return component.Params.Output.Select(p => p.Data).ToArray();
        }

        public static List<object>[] Run(Mesh mesh, int option, double radius)
        {
            // Uses depth 0.3 and verbosity 0, and drops the log.
            return Run(mesh, option, radius, 0.3, 0, out string log);
        }

        /// <summary>
        /// the first rows of the 2 x 40 surfaces that are circular arcs: the rounded cylinders' sample points
        /// </summary>
        public static List<Arc> Cylinders(List<object> surfaces)
        {
            List<Arc> arcs = new List<Arc>();
            // Only surfaces with 40 columns are tried; the 2 x 2 patches are never arcs.
            foreach (NurbsSurface s in surfaces.Cast<NurbsSurface>().Where(s => s.Points.GetLength(1) == 40))
            {
                Point3d[] row = Enumerable.Range(0, 40).Select(v => s.Points[0, v]).ToArray();
                Arc arc = new Arc(row);
                // A collinear row gives a zero normal, so Axis and Radius are NaN and fail the
                // test. Every point must lie in the arc's plane and on its circle to within 1e-9.
                if (arc.Radius > 1e-9 && row.All(p => Math.Abs(Vector3d.Multiply(p - row[0], arc.Axis)) < 1e-9 && Math.Abs((p - arc.Center).Length - arc.Radius) < 1e-9))
                    arcs.Add(arc);
            }
            return arcs;
        }

        public static double Distance(Point3d p, Point3d q) { return (p - q).Length; }

        /// <summary>
        /// the unit normal of each face, from its first three vertices
        /// </summary>
        public static Vector3d[] FaceNormals(Mesh mesh)
        {
            return mesh.Faces.Select(f =>
            {
                Vector3d n = Vector3d.CrossProduct(mesh.Vertices[f.B] - mesh.Vertices[f.A], mesh.Vertices[f.C] - mesh.Vertices[f.A]);
                // If the first three vertices are collinear, the length is zero and the normal is
                // NaN.
                return n / n.Length;
            }).ToArray();
        }

        /// <summary>
        /// the face whose plane holds the arc's end point p and touches the arc there (p - centre along its normal); -1 for none
        /// </summary>
        public static int FaceTouched(Mesh mesh, Arc arc, Point3d p)
        {
            Vector3d[] normals = FaceNormals(mesh);
            Vector3d radial = (p - arc.Center) / arc.Radius;
            for (int f = 0; f < normals.Length; f++)
                if (Math.Abs(Vector3d.Multiply(p - mesh.Vertices[mesh.Faces[f].A], normals[f])) < 1e-6 && Math.Abs(Math.Abs(Vector3d.Multiply(radial, normals[f])) - 1) < 1e-6)
                    return f;
            return -1;
        }

        /// <summary>
        /// distance of p from the line through a and b
        /// </summary>
        public static double DistanceFromLine(Point3d p, Point3d a, Point3d b)
        {
            Vector3d d = b - a;
            d.Unitize();
            // With d of unit length, |(p - a) x d| is the distance.
            return Vector3d.CrossProduct(p - a, d).Length;
        }
    }

    /// <summary>
    /// the circle through the first, middle and last points of a row
    /// </summary>
    public class Arc
    {
        public Arc(Point3d[] row)
        {
            Points = row;
            // The middle point is row[Length / 2], index 20 of 40. The axis sign follows the order
            // of the points.
            Vector3d a = row[row.Length / 2] - row[0], b = row[row.Length - 1] - row[0];
            Vector3d n = Vector3d.CrossProduct(a, b);
            Axis = n / n.Length;
            // This is the circumcentre of the three points. Example: (1,0,0), (0,1,0), (-1,0,0)
            // give a = (-1,1,0), b = (-2,0,0) and n = (0,0,2). That yields (2(0,4,0) + 4(-2,-2,0))
            // / 8 = (-1,0,0), so the centre is the origin and the radius is 1.
            Center = row[0] + (Vector3d.Multiply(a, a) * Vector3d.CrossProduct(b, n) + Vector3d.Multiply(b, b) * Vector3d.CrossProduct(n, a)) / (2 * Vector3d.Multiply(n, n));
            Radius = (row[0] - Center).Length;
        }

        public Point3d[] Points { get; }
        public Point3d First { get { return Points[0]; } }
        public Point3d Last { get { return Points[Points.Length - 1]; } }
        public Vector3d Axis { get; }
        public Point3d Center { get; }
        public double Radius { get; }
    }
}
