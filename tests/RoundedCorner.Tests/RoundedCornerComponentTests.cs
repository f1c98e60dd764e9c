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
    }
}
