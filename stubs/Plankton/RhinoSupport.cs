// Replacement for PlanktonGh's RhinoSupport (Plankton is served by no registry here): a Rhino mesh made into
// a Plankton mesh, and Plankton points made into Rhino points.
using System.Collections.Generic;
using Plankton;
using Rhino.Geometry;

namespace PlanktonGh
{
    public static class RhinoSupport
    {
        /// <summary>
        /// the mesh's vertices, and its triangles and quads in their vertex order; an edge met twice becomes one pair of halfedges
        /// </summary>
        public static PlanktonMesh ToPlanktonMesh(Mesh source)
        {
            PlanktonMesh mesh = new PlanktonMesh();
            foreach (Point3d p in source.Vertices)
                mesh.Vertices.Add(new PlanktonVertex { X = p.X, Y = p.Y, Z = p.Z });

            Dictionary<(int, int), int> halfedgeOf = new Dictionary<(int, int), int>();
            foreach (MeshFace face in source.Faces)
            {
                int[] fv = face.C == face.D ? new[] { face.A, face.B, face.C } : new[] { face.A, face.B, face.C, face.D };
                int[] fh = new int[fv.Length];
                for (int i = 0; i < fv.Length; i++)
                {
                    int a = fv[i], b = fv[(i + 1) % fv.Length];
                    if (!halfedgeOf.TryGetValue((a, b), out fh[i]))
                    {
                        fh[i] = mesh.Halfedges.Count;
                        mesh.Halfedges.Add(new PlanktonHalfedge { StartVertex = a });
                        mesh.Halfedges.Add(new PlanktonHalfedge { StartVertex = b });
                        halfedgeOf[(a, b)] = fh[i];
                        halfedgeOf[(b, a)] = fh[i] + 1;
                    }
                    mesh.Halfedges[fh[i]].AdjacentFace = mesh.Faces.Count;
                    mesh.Vertices[a].OutgoingHalfedge = fh[i];
                }
                for (int i = 0; i < fv.Length; i++)
                {
                    mesh.Halfedges[fh[i]].NextHalfedge = fh[(i + 1) % fv.Length];
                    mesh.Halfedges[fh[i]].PrevHalfedge = fh[(i + fv.Length - 1) % fv.Length];
                }
                mesh.Faces.Add(new PlanktonFace { FirstHalfedge = fh[0] });
            }

            // the outer boundary halfedges start each walk round their vertex and run round their boundary loop
            for (int h = 0; h < mesh.Halfedges.Count; h++)
                if (mesh.Halfedges.IsBoundary(h))
                    mesh.Vertices[mesh.Halfedges[h].StartVertex].OutgoingHalfedge = h;
            for (int h = 0; h < mesh.Halfedges.Count; h++)
            {
                if (!mesh.Halfedges.IsBoundary(h))
                    continue;
                int next = mesh.Vertices[mesh.Halfedges.EndVertex(h)].OutgoingHalfedge;
                mesh.Halfedges[h].NextHalfedge = next;
                mesh.Halfedges[next].PrevHalfedge = h;
            }
            return mesh;
        }

        public static Point3d ToPoint3d(this PlanktonVertex vertex) { return new Point3d(vertex.X, vertex.Y, vertex.Z); }

        public static Point3d ToPoint3d(this PlanktonXYZ point) { return new Point3d(point.X, point.Y, point.Z); }
    }
}
