/*
 * Exercises RoundedCornerComponent as Grasshopper would, through Host.Run, on small hand-built
 * meshes: a cube, an open box, an octahedron, prisms and a cube with a pyramid roof. Each test
 * reads one of the four output lists and checks its geometry: output 0 for vertex-normal lines,
 * output 1 for the 2 x 40 arc surfaces that Host.Cylinders turns back into circles, and output 3
 * for points. Other tests read the command-line log captured by Run to check the mesh-check and
 * verbosity messages. Every run builds a new component, so no test shares state with another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;
using static RoundedCorner.Tests.Host;

namespace RoundedCorner.Tests
{
    public class RoundedCornerComponentTests
    {
        [Fact]
        public void HostSeesThePluginAndTheComponent()
        {
            RoundedCornerInfo info = new RoundedCornerInfo();
            Assert.Equal("RoundedCorner", info.Name);
            Assert.Equal(new Guid("5c7eefac-a88e-476c-986d-ac0aff2498e4"), info.Id);

            RoundedCornerComponent component = new RoundedCornerComponent();
            Assert.Equal(new[] { "Mesh", "rounding option", "radius", "rounding depth", "verbosity" }, component.Params.Input.Select(p => p.Name));
            Assert.Equal(new[] { "vertex normals", "rounded cylinders", "trimmed faces", "points" }, component.Params.Output.Select(p => p.Name));
            Assert.Equal("Lotus", component.Category);
            Assert.Equal("Projects", component.SubCategory);
            Assert.Equal(GH_Exposure.secondary, component.Exposure);
            // the icon is read from the embedded placeholder png, so its size is all that can be
            // checked here.
            Assert.Equal(24, component.Icon_24x24.Width);
            Assert.Equal(24, component.Icon_24x24.Height);
        }

        [Fact]
        public void Option0RoundsEachCubeEdgeWithTheGivenShareOfTheLargestRadius()
        {
            // the largest radius on the unit cube is 0.5, half a face
            Mesh cube = Cube();
            // radius 0.2 is a share of that largest radius: 0.2 * 0.5 gives the expected arc
            // radius of 0.1.
            List<Arc> cylinders = Cylinders(Run(cube, 0, 0.2)[1]);
            Vector3d[] normals = FaceNormals(cube);

            // 24 is twice the cube's 12 edges.
            Assert.Equal(24, cylinders.Count);
            foreach (Arc c in cylinders)
            {
                Assert.Equal(0.1, c.Radius, 9);
                int f1 = FaceTouched(cube, c, c.First), f2 = FaceTouched(cube, c, c.Last);
                Assert.True(f1 >= 0 && f2 >= 0 && f1 != f2);
                // the arc's axis must be parallel to the cross product of the two touched faces'
                // normals, that is, to the edge they share.
                Assert.Equal(0, Vector3d.CrossProduct(c.Axis, Vector3d.CrossProduct(normals[f1], normals[f2])).Length, 9);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Option2GivesEveryEdgeTheLargestLossItsFacesAllow(bool open)
        {
            List<Arc> cylinders = Cylinders(Run(open ? OpenBox() : Cube(), 2, 0.2)[1]);

            // the open box has 8 edges between two faces, and 16 is twice that, as 24 is twice the
            // closed cube's 12.
            Assert.Equal(open ? 16 : 24, cylinders.Count);
            // only 3 digits are checked here.
            Assert.All(cylinders, c => Assert.Equal(0.1, c.Radius, 3));
        }

        [Fact]
        public void EachConvexVertexIsRoundedWithAConeMeetingAtItsOptimisedApex()
        {
            // the unit cube with a square pyramid 0.05 high for its top
            double[,] house = { { 0, 0, 0 }, { 1, 0, 0 }, { 1, 1, 0 }, { 0, 1, 0 }, { 0, 0, 1 }, { 1, 0, 1 }, { 1, 1, 1 }, { 0, 1, 1 }, { 0.5, 0.5, 1.05 } };
            Mesh mesh = MakeMesh(house, CubeFaces[0], CubeFaces[2], CubeFaces[3], CubeFaces[4], CubeFaces[5], new[] { 4, 5, 8 }, new[] { 5, 6, 8 }, new[] { 6, 7, 8 }, new[] { 7, 4, 8 });
            List<object>[] outputs = Run(mesh, 0, 0.02);
            List<Point3d> points = outputs[3].Cast<Point3d>().ToList();
            // arc surfaces hold 2 x 40 = 80 points, so a point count of 4 picks out the 2 x 2
            // grids that CreateFromCorners makes, whose Points[1, 1] is the repeated third corner.
            List<NurbsSurface> apexPatches = outputs[1].Cast<NurbsSurface>().Where(s => s.Points.Length == 4).ToList();

            // two points for each of the 9 vertices; points[2v + 1] is the corner that vertex v's
            // patches share.
            Assert.Equal(18, points.Count);
            // points[16] is the even point of vertex 8, the pyramid tip at z 1.05; the expected z
            // of 1.35 lies 0.3 above it, the depth that the short Run passes.
            Assert.Equal(0, Distance(points[16], new Point3d(0.5, 0.5, 1.35)), 9);
            // the four lower cube corners meet 3 faces; each upper corner meets 2 cube sides and 2
            // roof triangles; the tip meets 4 triangles.
            int[] valences = { 3, 3, 3, 3, 4, 4, 4, 4, 4 };
            for (int v = 0; v < 9; v++)
                Assert.Equal(valences[v], apexPatches.Count(s => Distance(s.Points[1, 1], points[2 * v + 1]) < 1e-12));
            Assert.Equal(valences.Sum(), apexPatches.Count);
        }

        [Fact]
        public void OpenMeshGetsBoundaryStripsAndPatchesFromComputedPoints()
        {
            List<object>[] outputs = Run(OpenBox(), 0, 0.1);
            List<NurbsSurface> surfaces = outputs[1].Cast<NurbsSurface>().ToList();

            Assert.Equal(40, surfaces.Count);
            // a surface whose first two grid points are both the origin would come from points
            // that were never computed.
            Assert.DoesNotContain(surfaces, s => s.Points[0, 0].Equals(default(Point3d)) && s.Points[0, 1].Equals(default(Point3d)));
            // as with option 2, only the 8 edges between two faces give arcs.
            Assert.Equal(16, Cylinders(outputs[1]).Count);
        }

        [Fact]
        public void OnTheTriangularPrismOption1KeepsTheDistanceAndOption0TheRadius()
        {
            // edges of 1; the largest distance is the caps' inradius 1 / (2 sqrt 3), the largest radius that over tan 60 degrees
            double h = Math.Sqrt(3) / 2;
            Mesh prism = MakeMesh(new double[,] { { 0, 0, 0 }, { 1, 0, 0 }, { 0.5, h, 0 }, { 0, 0, 1 }, { 1, 0, 1 }, { 0.5, h, 1 } }, new[] { 0, 2, 1 }, new[] { 3, 4, 5 }, new[] { 0, 1, 4, 3 }, new[] { 1, 2, 5, 4 }, new[] { 2, 0, 3, 5 });
            foreach (int option in new[] { 0, 1 })
            {
                List<Arc> cylinders = Cylinders(Run(prism, option, 0.3)[1]);

                Assert.Equal(18, cylinders.Count);
                foreach (Arc c in cylinders)
                {
                    int f1 = FaceTouched(prism, c, c.First), f2 = FaceTouched(prism, c, c.Last);
                    Assert.True(f1 >= 0 && f2 >= 0 && f1 != f2);
                    MeshFace a = prism.Faces[f1], b = prism.Faces[f2];
                    int[] edge = new[] { a.A, a.B, a.C, a.D }.Intersect(new[] { b.A, b.B, b.C, b.D }).ToArray();
                    double distance = DistanceFromLine(c.First, prism.Vertices[edge[0]], prism.Vertices[edge[1]]);
                    Assert.Equal(distance, DistanceFromLine(c.Last, prism.Vertices[edge[0]], prism.Vertices[edge[1]]), 9);
                    // option 1 keeps the ratio 0.3 of the largest distance: 0.3 / (2 sqrt 3) is
                    // about 0.0866.
                    if (option == 1)
                        Assert.Equal(0.3 / (2 * Math.Sqrt(3)), distance, 9);
                    else
                        Assert.Equal(0.3 / 6, c.Radius, 9);
                }
            }
        }

        [Fact]
        public void VertexNormalsPointOutFromEachInteriorVertex()
        {
            foreach (Mesh mesh in new[] { Cube(), Octahedron() })
            {
                Point3d center = mesh.Vertices.Aggregate((p, q) => p + q) / mesh.Vertices.Count;
                List<Line> normals = Run(mesh, 0, 0.1)[0].Cast<Line>().ToList();

                Assert.Equal(mesh.Vertices.Count, normals.Count);
                for (int v = 0; v < normals.Count; v++)
                {
                    Vector3d expected = mesh.Vertices[v] - center;
                    Assert.Equal(0, Distance(normals[v].From, mesh.Vertices[v]), 12);
                    // each normal line runs 10 units from its vertex, along the direction from the
                    // mesh's centroid; on both solids this is the expected outward normal.
                    Assert.Equal(0, ((normals[v].To - normals[v].From) - 10 * expected / expected.Length).Length, 6);
                }
            }
            // the four top vertices of the open box lie on its boundary, so only the four bottom
            // vertices get a normal line.
            Assert.Equal(4, Run(OpenBox(), 0, 0.1)[0].Count);
        }

        [Fact]
        public void ConcaveEdgeIsRoundedOutsideTheSolid()
        {
            // an L-shaped prism whose caps are two quads each, folded slightly about the line x = y
            double[,] l = { { 0, 0 }, { 2, 0 }, { 2, 1 }, { 1, 1 }, { 1, 2 }, { 0, 2 } };
            double[,] vertices = new double[12, 3];
            for (int i = 0; i < 6; i++)
            {
                // z = 0.01 |x - y| is linear on each side of x = y, so each cap quad stays planar
                // while the two quads of a cap are not coplanar.
                double fold = 0.01 * Math.Abs(l[i, 0] - l[i, 1]);
                vertices[i, 0] = vertices[i + 6, 0] = l[i, 0];
                vertices[i, 1] = vertices[i + 6, 1] = l[i, 1];
                vertices[i, 2] = fold;
                vertices[i + 6, 2] = 1 - fold;
            }
            // the two cap quads on each end split along the diagonal from (0, 0) to (1, 1); side
            // wall i becomes face i + 4.
            List<int[]> faces = new List<int[]> { new[] { 3, 2, 1, 0 }, new[] { 5, 4, 3, 0 }, new[] { 6, 7, 8, 9 }, new[] { 6, 9, 10, 11 } };
            for (int i = 0; i < 6; i++)
                faces.Add(new[] { i, (i + 1) % 6, (i + 1) % 6 + 6, i + 6 });
            Mesh prism = MakeMesh(vertices, faces.ToArray());
            List<object>[] outputs = Run(prism, 0, 0.1);

            Assert.All(outputs, o => Assert.NotEmpty(o));
            // the concave edge runs from (1, 1, 0) to (1, 1, 1) between the faces x = 1 and y = 1, and the solid lies where x < 1 or y < 1
            List<Arc> concave = Cylinders(outputs[1]).Where(c => new[] { FaceTouched(prism, c, c.First), FaceTouched(prism, c, c.Last) }.OrderBy(f => f).SequenceEqual(new[] { 6, 7 })).ToList();
            Assert.NotEmpty(concave);
            Assert.All(concave, c => Assert.True(c.Center.X > 1 && c.Center.Y > 1));
        }

        [Fact]
        public void MeshChecksWriteToTheCommandLine()
        {
            // the cube whose top is two coplanar triangles
            Mesh split = MakeMesh(CubeVertices, CubeFaces[0], new[] { 4, 5, 6 }, new[] { 4, 6, 7 }, CubeFaces[2], CubeFaces[3], CubeFaces[4], CubeFaces[5]);
            // the two coplanar top triangles draw the angle message, and no arc surfaces are
            // output.
            List<object>[] outputs = Run(split, 0, 0.1, 0.3, 0, out string log);
            Assert.Contains("rounding angle too small, clean up mesh!", log);
            Assert.Empty(outputs[1]);

            double[,] bent = (double[,])CubeVertices.Clone();
            // raising vertex 6 moves one corner of the top face and of both side faces that meet
            // there out of their planes.
            bent[6, 2] = 1.01;
            Run(MakeMesh(bent, CubeFaces), 0, 0.1, 0.3, 0, out log);
            Assert.Contains("face not planar", log);

            // further bent, the crease lines at the bent corner miss each other: the rounding gives up and says so
            bent[6, 2] = 1.05;
            Mesh bentFurther = MakeMesh(bent, CubeFaces);
            Run(bentFurther, 0, 0.1, 0.3, 0, out log);
            Assert.Contains("intersection not found", log);
            // the same mesh is also given to RC_RoundedMesh directly, to check that the main
            // rounding step reports failure as its return value.
            RC_RoundedMesh rounded = new RC_RoundedMesh();
            rounded.SetRadiusPercentage(0.1);
            rounded.SetMesh(bentFurther);
            Assert.False(rounded.ComputeRoundingMain());

            // a prism over a dart, whose centre lies outside it: option 2 finds no admissible loss and builds nothing
            double[,] dart = { { 0, 0, 0 }, { 2, 1.5, 0 }, { 4, 0, 0 }, { 2, 3, 0 }, { 0, 0, 1 }, { 2, 1.5, 1 }, { 4, 0, 1 }, { 2, 3, 1 } };
            outputs = Run(MakeMesh(dart, CubeFaces), 2, 0.1, 0.3, 0, out log);
            Assert.Contains("failed", log);
            Assert.Empty(outputs[1]);
        }

        [Fact]
        public void Verbosity1TellsWhatIsChecked()
        {
            Run(Cube(), 0, 0.1, 0.3, 1, out string log);
            // the cube has 6 faces and 8 vertices; with verbosity 0 neither count is written.
            Assert.Contains("number of faces to be checked: 6", log);
            Assert.Contains("vertices to be rounded: 8", log);

            Run(Cube(), 0, 0.1, 0.3, 0, out log);
            Assert.DoesNotContain("number of faces to be checked", log);
            Assert.DoesNotContain("vertices to be rounded", log);
        }
    }
}
