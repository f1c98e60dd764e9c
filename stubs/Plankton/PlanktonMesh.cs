// Replacement for Plankton's half-edge mesh (Plankton is served by no registry here), written from RoundedCorner's calls:
// vertices, halfedges in pairs linked round each face in its vertex order, and faces; outer boundary halfedges
// have AdjacentFace -1 and are linked round their boundary loop.
using System.Collections.Generic;
using System.Linq;

namespace Plankton
{
    public class PlanktonMesh
    {
        public PlanktonMesh()
        {
            Vertices = new PlanktonVertexList(this);
            Halfedges = new PlanktonHalfEdgeList();
            Faces = new PlanktonFaceList(this);
        }

        public PlanktonVertexList Vertices { get; }
        public PlanktonHalfEdgeList Halfedges { get; }
        public PlanktonFaceList Faces { get; }
    }

    public struct PlanktonXYZ
    {
        public PlanktonXYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class PlanktonVertex
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        /// <summary>
        /// a halfedge that starts at the vertex: its outer boundary halfedge, where it has one
        /// </summary>
        public int OutgoingHalfedge { get; set; } = -1;
    }

    public class PlanktonHalfedge
    {
        public int StartVertex { get; set; }
        public int AdjacentFace { get; set; } = -1;
        public int NextHalfedge { get; set; } = -1;
        public int PrevHalfedge { get; set; } = -1;
    }

    public class PlanktonFace
    {
        /// <summary>
        /// the halfedge from the face's first vertex to its second
        /// </summary>
        public int FirstHalfedge { get; set; }
    }

    public class PlanktonVertexList : List<PlanktonVertex>
    {
        private readonly PlanktonMesh mesh;

        internal PlanktonVertexList(PlanktonMesh owner) { mesh = owner; }

        public bool IsBoundary(int index)
        {
            return mesh.Halfedges.IsBoundary(this[index].OutgoingHalfedge);
        }

        /// <summary>
        /// the halfedges that start at the vertex, from its outgoing halfedge round the vertex
        /// </summary>
        private int[] GetHalfedges(int index)
        {
            List<int> halfedges = new List<int>();
            int h = this[index].OutgoingHalfedge;
            do
            {
                halfedges.Add(h);
                h = mesh.Halfedges.GetPairHalfedge(mesh.Halfedges[h].PrevHalfedge);
            } while (h != this[index].OutgoingHalfedge);
            return halfedges.ToArray();
        }

        /// <summary>
        /// the halfedges that end at the vertex, in the order that RC_RoundedMesh walks: h, then the pair's previous halfedge
        /// </summary>
        public int[] GetIncomingHalfedges(int index)
        {
            return GetHalfedges(index).Select(mesh.Halfedges.GetPairHalfedge).ToArray();
        }

        /// <summary>
        /// the faces of the incoming halfedges, in their order (-1 for the outer side of a boundary)
        /// </summary>
        public int[] GetVertexFaces(int index)
        {
            return GetIncomingHalfedges(index).Select(h => mesh.Halfedges[h].AdjacentFace).ToArray();
        }

        public int GetValence(int index)
        {
            return GetHalfedges(index).Length;
        }
    }

    public class PlanktonHalfEdgeList : List<PlanktonHalfedge>
    {
        /// <summary>
        /// pairs stand next to each other: 2k and 2k + 1
        /// </summary>
        public int GetPairHalfedge(int index) { return index ^ 1; }

        public int EndVertex(int index) { return this[GetPairHalfedge(index)].StartVertex; }

        /// <summary>
        /// true for an outer boundary halfedge, which has no face
        /// </summary>
        public bool IsBoundary(int index) { return this[index].AdjacentFace < 0; }
    }

    public class PlanktonFaceList : List<PlanktonFace>
    {
        private readonly PlanktonMesh mesh;

        internal PlanktonFaceList(PlanktonMesh owner) { mesh = owner; }

        public int[] GetFaceVertices(int index)
        {
            List<int> vertices = new List<int>();
            int h = this[index].FirstHalfedge;
            do
            {
                vertices.Add(mesh.Halfedges[h].StartVertex);
                h = mesh.Halfedges[h].NextHalfedge;
            } while (h != this[index].FirstHalfedge);
            return vertices.ToArray();
        }

        /// <summary>
        /// the mean of the face's vertices
        /// </summary>
        public PlanktonXYZ GetFaceCenter(int index)
        {
            int[] vertices = GetFaceVertices(index);
            return new PlanktonXYZ(vertices.Average(v => mesh.Vertices[v].X), vertices.Average(v => mesh.Vertices[v].Y), vertices.Average(v => mesh.Vertices[v].Z));
        }
    }
}
