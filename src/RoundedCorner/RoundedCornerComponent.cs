/*
 * Exposes a mesh-rounding operation as a Grasshopper component, which reads a mesh and four
 * numeric settings and hands them to an RC_RoundedMesh instance. After ComputeRoundingMain runs,
 * it reads that instance's fields back out as outputs: the Plankton mesh, per-vertex normals,
 * surfaces, trimmed face meshes and points. It also draws a fixed-length normal line at each
 * interior vertex of the Plankton mesh.
 */
using System;
using System.Collections.Generic;

using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino;

using Plankton;
using PlanktonGh;

namespace RoundedCorner
{
    public class RoundedCornerComponent : GH_Component
    {
        public RoundedCornerComponent()
          : base("RoundedCorner", "RoundedCorner",
              "Rounds the edges of a mesh with right circular cylinders and connects them with a cone at the vertices.",
              "Lotus", "Projects")
        {

        }

        public override GH_Exposure Exposure
        {
            // Places the component in the secondary group of its ribbon panel rather than the
            // primary one.
            get { return GH_Exposure.secondary; }
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "Mesh", "Mesh", GH_ParamAccess.item);

            pManager.AddIntegerParameter("rounding option", "rounding option", "rounding option", GH_ParamAccess.item);
            pManager.AddNumberParameter("radius", "radius", "radius", GH_ParamAccess.item);
            pManager.AddNumberParameter("rounding depth", "depth", "depth", GH_ParamAccess.item);
            pManager.AddIntegerParameter("verbosity", "verbosity", "verbosity", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddLineParameter("vertex normals", "vertex normals", "vertex normals", GH_ParamAccess.list);
            pManager.AddSurfaceParameter("rounded cylinders", "rounded cylinders", "rounded cylinders", GH_ParamAccess.list);
            pManager.AddMeshParameter("trimmed faces", "trimmed faces", "trimmed faces", GH_ParamAccess.list);

            pManager.AddPointParameter("points", "points", "points", GH_ParamAccess.list);
        }

        protected override void SolveInstance (IGH_DataAccess DA)
        {
            // Setup input container
            RC_RoundedMesh roundedmesh = new RC_RoundedMesh();
            // These defaults stay in effect for any input that is left unconnected, because the
            // GetData results below are not checked.
            Mesh inputMesh = new Mesh();


            // Setup input parameters
            double radius = 1.0;
            double roundingdepth = 1.0;
            int Index_roundOpt = 0;
            int verbosity = 0;

            // Get input data
            DA.GetData(0, ref inputMesh);
            // Each index matches the registration order in RegisterInputParams, so reordering
            // inputs there must be mirrored here.
            DA.GetData(1, ref Index_roundOpt);
            DA.GetData(2, ref radius);
            DA.GetData(3, ref roundingdepth);
            DA.GetData(4, ref verbosity);

            roundedmesh.SetRoundingOption(Index_roundOpt);
            roundedmesh.SetVertexDepth(roundingdepth);
            // The single radius input feeds both the percentage and the arclength settings.
            roundedmesh.SetRadiusPercentage(radius);
            roundedmesh.SetArclength(radius);
            roundedmesh.SetVerbosity(verbosity);
            roundedmesh.SetMesh(inputMesh);
            // All settings and the mesh are passed in before this call, and the loop below reads
            // ptMesh and vertexNormals from the result.
            roundedmesh.ComputeRoundingMain();


            // Setup output container
            List<Line> vertexnormal = new List<Line>();


            // =========================================================================
            // Main algorithm

            // compute vertex normals
            for (int i = 0; i < roundedmesh.ptMesh.Vertices.Count; i++)
            {
                // Boundary vertices get no normal line, so the output list can be shorter than the
                // vertex count.
                if (!roundedmesh.ptMesh.Vertices.IsBoundary(i))
                {
                    Point3d start = roundedmesh.ptMesh.Vertices[i].ToPoint3d();
                    // The line starts at the vertex and runs 10 units along vertexNormals[i],
                    // which is indexed by the same vertex index.
                    Line normalline = new Line(start, roundedmesh.vertexNormals[i], 10);
                    vertexnormal.Add(normalline);
                }
            }



            // sets data output
            DA.SetDataList(3, roundedmesh.tempPoints);
            // Outputs are matched by index, so setting the points output first does not change
            // where each list appears.
            DA.SetDataList(0, vertexnormal);
            DA.SetDataList(1, roundedmesh.roundedMesh);
            DA.SetDataList(2, roundedmesh.roundedMeshFaces);
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return Properties.Resources.roundedcorner_logo;
            }
        }

        public override Guid ComponentGuid
        {
            get
            {
                // Grasshopper identifies the component in saved definitions by this value, so
                // changing it breaks existing files.
                return new Guid("9ff4c33a-cc18-4448-81e0-e41e56029943");
            }
        }
    }
}
