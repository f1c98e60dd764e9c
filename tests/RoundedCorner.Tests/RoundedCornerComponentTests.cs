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
            Assert.Equal(24, component.Icon_24x24.Width);
            Assert.Equal(24, component.Icon_24x24.Height);
        }

        [Fact]
        public void Option0RoundsEachCubeEdgeWithTheGivenRadius()
        {
            Mesh cube = Cube();
            List<Arc> cylinders = Cylinders(Run(cube, 0, 0.1)[1]);
            Vector3d[] normals = FaceNormals(cube);

            Assert.Equal(24, cylinders.Count);
            foreach (Arc c in cylinders)
            {
                Assert.Equal(0.1, c.Radius, 9);
                int f1 = FaceTouched(cube, c, c.First), f2 = FaceTouched(cube, c, c.Last);
                Assert.True(f1 >= 0 && f2 >= 0 && f1 != f2);
                Assert.Equal(0, Vector3d.CrossProduct(c.Axis, Vector3d.CrossProduct(normals[f1], normals[f2])).Length, 9);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Option2GivesEveryEdgeTheLargestLossItsFacesAllow(bool open)
        {
            List<Arc> cylinders = Cylinders(Run(open ? OpenBox() : Cube(), 2, 0.2)[1]);

            Assert.Equal(open ? 16 : 24, cylinders.Count);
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
            List<NurbsSurface> apexPatches = outputs[1].Cast<NurbsSurface>().Where(s => s.Points.Length == 4).ToList();

            Assert.Equal(18, points.Count);
            Assert.Equal(0, Distance(points[16], new Point3d(0.5, 0.5, 1.35)), 9);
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
            Assert.DoesNotContain(surfaces, s => s.Points[0, 0].Equals(default(Point3d)) && s.Points[0, 1].Equals(default(Point3d)));
            Assert.Equal(16, Cylinders(outputs[1]).Count);
        }
    }
}
