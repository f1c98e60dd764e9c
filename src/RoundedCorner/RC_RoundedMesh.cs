/*
 * Rounds the edges and vertices of a mesh with planar faces. Each edge that has faces on both
 * sides gets a cylindrical strip sampled at 40 points. Each interior vertex gets either flat
 * quarter patches or a cap around an apex whose 3D distances match a flattened layout, and the
 * apex is found by constrained optimization. SetMesh must run first: it builds a Plankton
 * half-edge copy, sizes every per-vertex and per-halfedge array, and computes face normals, unit
 * halfedge directions and vertex normals. ComputeRoundingMain then measures edge angles, sizes the
 * rounding with the strategy chosen by SetRoundingOption and samples the arcs, and
 * computeCreaseCurves builds the vertex caps, boundary patches and the output lists. The ALGLIB
 * callbacks receive only the solver's variables, so the vertex being solved is passed through the
 * shared fields currentVid and sgnFaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Plankton;
using PlanktonGh;



namespace RoundedCorner
{
    /// <summary>
    ///  Class for computing the rounding of a given mesh
    /// </summary>
    public class RC_RoundedMesh {

        /// <summary>
        /// Creates an empty Plankton mesh so ptMesh is not null before a mesh is set; every other
        /// array stays null until SetMesh succeeds.
        /// </summary>
        public RC_RoundedMesh()
        {
            ptMesh = new PlanktonMesh();
        }

        #region main
        /// <summary>
        /// sets option if vertex rounding radius should be optimized
        /// </summary>
        public void SetOptimizeApices(bool optapices)
        {
            optimizeApices = optapices;
        }

        /// <summary>
        /// sets verbosity level
        /// </summary>
        public void SetVerbosity(int iverbosity) { verbosity = iverbosity;}

        /// <summary>
        /// sets the rounding depth for vertex rounding
        /// </summary>
        public void SetVertexDepth(double depth) { vertexDepth = depth; }

        /// <summary>
        /// sets the radius for edge rouning
        /// </summary>
        public void SetRadius(double radius) { uniformRoundingRadius = radius; }
             
        /// <summary>
        /// Sets the rounding distance percentage
        /// </summary>
        public void SetRadiusPercentage(double radius) { radiusPercentage = radius; }

        /// <summary>
        /// Sets the arclength for edge rounding
        /// </summary>
        public void SetArclength(double alength) { uniformArclength = alength; }

        /// <summary>
        /// Sets the input mesh
        /// </summary>
        public bool SetMesh(Mesh mesh)
        {
            // Null input returns false and leaves any earlier mesh, arrays and results untouched.
            if (mesh != null)
            {
                rmesh = mesh;
                // Later topology and geometry queries all go through this Plankton copy, and every
                // array below is indexed by its vertex, face or halfedge numbers.
                ptMesh = RhinoSupport.ToPlanktonMesh(rmesh);
                //initialize vertex normals, face normals, temppoints
                vertexNormals = new Vector3d[ptMesh.Vertices.Count()];
                // Calling SetMesh again reallocates every array and the output lists, discarding
                // all earlier results.
                vertexNormalsHE = new Vector3d[ptMesh.Vertices.Count()];
                vertexNormalsF = new Vector3d[ptMesh.Vertices.Count()];
                faceNormals = new Vector3d[ptMesh.Faces.Count()];
                tempPoints = new List<Point3d>();
                lastDevelopedPoints = new Point3d[ptMesh.Vertices.Count()];

                // Samples per arc. It fixes the second dimension of the control-point arrays, so
                // it must be set before they are allocated below; index nsamplepoints / 2 = 20 is
                // later used as the middle sample.
                nsamplepoints = 40;
                roundedMesh = new List<Surface>();
                roundedMeshFaces = new List<Mesh>();
                // Per-halfedge arrays start here; entries for halfedges that later loops skip keep
                // their default of 0 or the zero point.
                halfEdgeDirections3D = new Vector3d[ptMesh.Halfedges.Count()];
                halfEdgeDirections2D = new Vector3d[ptMesh.Halfedges.Count()];
                maxRoundingDistance = new double[ptMesh.Halfedges.Count()];
                maxRoundingLoss = new double[ptMesh.Halfedges.Count()];
                halfedgeParities = new int[ptMesh.Halfedges.Count()];
                roundingMaterialLoss = new double[ptMesh.Halfedges.Count()];
                roundingRadius = new double[ptMesh.Halfedges.Count()];
                roundingArcLength = new double[ptMesh.Halfedges.Count()];
                roundingAngle = new double[ptMesh.Halfedges.Count()];
                roundingDistance = new double[ptMesh.Halfedges.Count()];
                roundingDistanceAxis = new double[ptMesh.Halfedges.Count()];
                // Reset for each mesh; ComputeRoundingMain sets it to false when any edge has
                // positive parity.
                isConvex = true;
                controlPointsCreaseCurves = new Point3d[ptMesh.Halfedges.Count(), nsamplepoints];
                controlPointsCylinders = new Point3d[ptMesh.Halfedges.Count(), nsamplepoints];
                vertexType = new int[ptMesh.Vertices.Count()];
                controlPointsCreaseCurves2D = new Point3d[ptMesh.Halfedges.Count(), nsamplepoints];
                controlPointsCylinders2D = new Point3d[ptMesh.Halfedges.Count(), nsamplepoints];
                // Four corner points per halfedge for the flat face piece at the halfedge's end
                // vertex. computeCreaseCurves fills them, and computeBoundarySurfaces rewrites
                // some of them near boundary vertices.
                quaterRoundedPlanes = new Point3d[ptMesh.Halfedges.Count(), 4];
                quaterRoundedPlanesDev = new Point3d[ptMesh.Halfedges.Count(), 4];
                apices3D = new Point3d[ptMesh.Vertices.Count()];
                apices2D = new Point3d[ptMesh.Vertices.Count()];
                // Face normals must come first, because computeVertexNormals and its optimizer
                // read faceNormals.
                computeFaceNormals();
                computeVertexNormals();
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// computes the normal vector of each mesh face and stores it in the array faceNormals[] 
        /// </summary>
        private void computeFaceNormals()
        {
            // Verbosity above 0 prints the face count, and verbosity above 2 also prints progress
            // for each face.
            if (verbosity > 0)
                RhinoApp.WriteLine("number of faces to be checked: {0}", ptMesh.Faces.Count());

            for (int fi = 0; fi < ptMesh.Faces.Count; fi++)
            {
                int[] fv = ptMesh.Faces.GetFaceVertices(fi);
                Point3d p_1 = ptMesh.Vertices[fv[0]].ToPoint3d();
                Point3d p_2 = ptMesh.Vertices[fv[1]].ToPoint3d();
                Point3d p_3 = ptMesh.Vertices[fv[2]].ToPoint3d();

                // The normal comes from the first three vertices only, as (p1 − p2) × (p1 − p3).
                // Those three must not be collinear, because the length is the divisor. For
                // (0,0,0), (1,0,0), (1,1,0) the result is (0,0,1), so the sign follows the vertex
                // order.
                Vector3d f_a = Vector3d.CrossProduct(p_1 - p_2, p_1 - p_3);

                f_a /= f_a.Length;
                faceNormals[fi] = f_a;
                // Further vertices are only checked. A distance above 1e-5 from the plane through
                // p_1 prints a message, but the face keeps the normal of its first three vertices.
                for (int i = 3; i < fv.Length;i++)
                {
                    Point3d p_i = ptMesh.Vertices[fv[i]].ToPoint3d();
                    if (Math.Abs(Vector3d.Multiply(f_a, p_i - p_1)) > 1e-5)
                        RhinoApp.WriteLine("face not planar {0}", Math.Abs(Vector3d.Multiply(f_a, p_i - p_1)));
                }
            
                    if (verbosity>2)
                RhinoApp.WriteLine(" - done checking face {0}", fi);
            }
        }


        /// <summary>
        /// computes the normal vector of each mesh vertex and stores it in the array vertexNormals[]
        /// </summary>
        private void computeVertexNormals()
        {

            // Unit direction of each halfedge from its start vertex to its end vertex. Vertex
            // normals, parity vectors, constraint rows and the developed layout all read these, so
            // this loop must run before computeVertexNormal.
            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
            {
                int sv = ptMesh.Halfedges[hid].StartVertex;
                int ev = ptMesh.Halfedges.EndVertex(hid);
                halfEdgeDirections3D[hid] = ptMesh.Vertices[ev].ToPoint3d() - ptMesh.Vertices[sv].ToPoint3d();
                halfEdgeDirections3D[hid].Unitize();
            }


            //compute vertex normals for each vertex
            if (verbosity>0)
                RhinoApp.WriteLine("number of vertex normal to compute: {0}", ptMesh.Vertices.Count());
            for (int vi = 0; vi < ptMesh.Vertices.Count; vi++)
            {
                // Boundary vertices are skipped, so they keep a zero normal and vertexType 0.
                if (ptMesh.Vertices.IsBoundary(vi))
                {
                }
                else
                {

                    computeVertexNormal(vi);

                }
            }
        }

        /// <summary>
        /// Gives every halfedge the same radius: radiusPercentage of the largest radius that still
        /// fits every edge. From it the method derives tangent distance, material loss, half arc
        /// length and axis distance. For a unit cube, each face-center limit is 0.5 and each angle
        /// is π/2, so the cap is 0.5·tan(π/4) = 0.5. With radiusPercentage 0.5, the radius and the
        /// distance are 0.25, the loss is 0.0537, the half arc is 0.196 and the axis distance is
        /// 0.354.
        /// </summary>
        private void computeEqualRoundingRadius()
        {
            //compute common distance
            double maxCommonDistance = maxRoundingDistance.Max();
            // Finds the smallest limit above 1e-7, starting from the maximum. Boundary halfedges,
            // whose limit stays 0, and negative limits are ignored.
            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
            {
                if (maxRoundingDistance[hid] > 1e-7 && maxRoundingDistance[hid] < maxCommonDistance)
                    maxCommonDistance = maxRoundingDistance[hid];

            }

            //compute limit of commonradius
            double[] maxRoundingRadii = new double[ptMesh.Halfedges.Count];
            // 1/tan(π/2 − a/2) equals tan(a/2), so each entry is the radius whose tangent point
            // lies maxCommonDistance from the edge. Boundary halfedges have angle 0, which gives a
            // value near zero that the next filter drops.
            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
                maxRoundingRadii[hid] = maxCommonDistance / Math.Tan(Math.PI * 0.5 - roundingAngle[hid] * 0.5);

            double upperRoundingRadius = maxRoundingRadii.Max();
            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
            {
                // Again takes the smallest value above 1e-7, so the common radius is the tightest
                // one.
                if (maxRoundingRadii[hid] > 1e-7 && maxRoundingRadii[hid] < upperRoundingRadius)
                    upperRoundingRadius = maxRoundingRadii[hid];
            }

            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
            {
                // Every halfedge gets the same radius, including halfedges without faces.
                roundingRadius[hid] = radiusPercentage * upperRoundingRadius;
            }



            // Only halfedges with faces on both sides get the derived quantities; the others keep
            // 0.
            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
            {
                if (ptMesh.Halfedges.IsBoundary(hid) || ptMesh.Halfedges.IsBoundary(ptMesh.Halfedges.GetPairHalfedge(hid)))
                {
                }
                else
                {
                    // Tangent distance d = r·tan(π/2 − a/2) = r/tan(a/2). It is the distance from
                    // the edge to the line where the arc touches each face.
                    roundingDistance[hid] = Math.Abs(roundingRadius[hid] * Math.Tan(Math.PI * 0.5 - roundingAngle[hid] / 2.0));
                    // Loss is the tangent distance minus half the arc, d − r(π − a)/2, rewritten
                    // with r = d·tan(a/2) as d(2 − (π − a)·tan(a/2))/2.
                    roundingMaterialLoss[hid] = Math.Abs(roundingDistance[hid] * (-2 + (-roundingAngle[hid] + Math.PI) * Math.Tan(roundingAngle[hid] / 2.0)) / 2.0);
                    // Half the arc length, r(π − a)/2, recovered from the loss. For a = π/2 and a
                    // loss of 0.0537 it gives 0.196, which equals 0.25·π/4.
                    roundingArcLength[hid] = Math.Abs((roundingAngle[hid] - Math.PI) * roundingMaterialLoss[hid] * Math.Tan(roundingAngle[hid] / 2.0) / (-2 + (-roundingAngle[hid] + Math.PI) * Math.Tan(roundingAngle[hid] / 2.0)));
                    // Distance from the edge to the cylinder axis: the hypotenuse of the tangent
                    // distance and the radius, because the axis lies r from each face.
                    roundingDistanceAxis[hid] = Math.Sqrt(roundingDistance[hid] * roundingDistance[hid] + roundingRadius[hid] * roundingRadius[hid]);

                }
            }


        }
        /// <summary>
        /// Gives every halfedge with faces on both sides the same tangent distance,
        /// radiusPercentage times the smallest positive face-center limit. The radii then vary with
        /// each edge's angle.
        /// </summary>
        private void computeEqualRoundingDistance()
        {
            //compute common distance
            double maxCommonDistance = maxRoundingDistance.Max();
            // The smallest limit above 1e-7, the same filter used in computeEqualRoundingRadius.
            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
            {
                if (maxRoundingDistance[hid] > 1e-7 && maxRoundingDistance[hid] < maxCommonDistance)
                    maxCommonDistance = maxRoundingDistance[hid];
            }


            //update roundingdistance
            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
            {
                if (ptMesh.Halfedges.IsBoundary(hid) || ptMesh.Halfedges.IsBoundary(ptMesh.Halfedges.GetPairHalfedge(hid)))
                {
                }
                else roundingDistance[hid] = radiusPercentage * maxCommonDistance;
            }

            //compute the other parameters
            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
            {
                if (ptMesh.Halfedges.IsBoundary(hid) || ptMesh.Halfedges.IsBoundary(ptMesh.Halfedges.GetPairHalfedge(hid)))
                {
                }
                else
                {
                    // r = d·tan(a/2), written through the cotangent of the complement. A distance
                    // of 0.25 gives r = 0.25 at a = π/2 and r ≈ 0.433 at a = 2π/3.
                    roundingRadius[hid] = roundingDistance[hid] / Math.Tan(Math.PI * 0.5 - roundingAngle[hid] * 0.5);
                    // Half of the arc, whose full sweep is π − a. For r = 0.25 and a = π/2 this is
                    // 0.196.
                    roundingArcLength[hid] = roundingRadius[hid] * (Math.PI * 0.5 - roundingAngle[hid] * 0.5);
                    // Loss is the tangent distance minus half the arc, the same relation
                    // computeEqualRoundingRadius uses: 0.25 − 0.196 = 0.054 in the example.
                    roundingMaterialLoss[hid] = roundingDistance[hid] - roundingArcLength[hid];
                    roundingDistanceAxis[hid] = Math.Sqrt(roundingDistance[hid] * roundingDistance[hid] + roundingRadius[hid] * roundingRadius[hid]);
                }
            }

        }

        /// <summary>
        /// lex3jac
        /// </summary>
        public void nlcfunc3_jac(double[] x, double[] fi, double[,] jac, object obj)
        {
            // ALGLIB callback for computeRoundingLoss3. x holds one value per halfedge variable,
            // plus a common lower bound at index nVarsDevelopable. fi[0] = −bound, so minimizing
            // raises the bound. Rows follow ALGLIB's order: the objective, then equality rows that
            // must be zero, then inequality rows that must be ≤ 0. Each jac row holds the partial
            // derivatives of the fi entry with the same index.
            fi[0] = -x[nVarsDevelopable];
            jac[0, nVarsDevelopable] = -1;

            // Equality rows start at 1, and their count must equal nEqualityConstraints, which
            // counts the same halfedges with an interior end vertex.
            int counter = 1;
            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
            {
                if (ptMesh.Vertices.IsBoundary(ptMesh.Halfedges.EndVertex(hid)))
                {
                }

                else
                {
                    // All four halfedges touch the interior end vertex: hid and prevPairHid end
                    // there, and nextHid and pairHid start there. Each therefore has a variable
                    // index of 0 or more.
                    int angleId = hid;
                    int nextHid = ptMesh.Halfedges[hid].NextHalfedge;
                    int pairHid = ptMesh.Halfedges.GetPairHalfedge(hid);
                    int prevPairHid = ptMesh.Halfedges[pairHid].PrevHalfedge;

                    int rC1 = halfedgeVariableIndex[angleId];
                    int rC2 = halfedgeVariableIndex[nextHid];
                    int rC3 = halfedgeVariableIndex[pairHid];
                    int rC4 = halfedgeVariableIndex[prevPairHid];
                    Vector3d d1 = -halfEdgeDirections3D[angleId];
                    Vector3d d2 = halfEdgeDirections3D[nextHid];
                    Vector3d d3 = -halfEdgeDirections3D[prevPairHid];
                    // θ0 is the corner of hid's face at the vertex, between hid reversed and
                    // nextHid. θ1 is the corner of the pair's face between the same edge and
                    // prevPairHid reversed. Their sines are divisors, so neither corner may be 0
                    // or π.
                    double theta0 = Math.Acos(Vector3d.Multiply(d1, d2));
                    double theta1 = Math.Acos(Vector3d.Multiply(d1, d3));
                    // A linear relation between the four variables around this corner pair. With
                    // θ0 = θ1 = π/2 the cosines vanish and it reduces to x[rC2] = x[rC4].
                    fi[counter] = (1.0 / Math.Sin(theta0) * (x[rC2] + Math.Cos(theta0) * x[rC1]) - 1.0 / Math.Sin(theta1) * (x[rC4] + Math.Cos(theta1) * x[rC3]));
                    // The row is linear in x, so these four coefficients are its exact partial
                    // derivatives.
                    jac[counter, rC2] = 1.0 / Math.Sin(theta0);
                    jac[counter, rC1] = Math.Cos(theta0) / Math.Sin(theta0);
                    jac[counter, rC4] = -1.0 / Math.Sin(theta1);
                    jac[counter, rC3] = -Math.Cos(theta1) / Math.Sin(theta1);
                    counter++;
                }
            }

            // Two inequality rows per variable: x ≤ maxRoundingLoss caps it, and bound − x ≤ 0
            // keeps the bound below it. Maximizing the bound therefore pushes up the smallest
            // variable. Halfedges with index −1 add no rows, which keeps the total at the
            // 2·nVarsDevelopable declared to minnlcsetnlc.
            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
            {
                int varId = halfedgeVariableIndex[hid];
                if (varId < 0)
                    continue;
                fi[counter] = x[varId] - maxRoundingLoss[hid];
                jac[counter, varId] = 1;
                counter++;
                fi[counter] = x[nVarsDevelopable] - x[varId];
                jac[counter, nVarsDevelopable] = 1;
                jac[counter, varId] = -1;
                counter++;
            }

        }


        /// <summary>
        /// compute the rounding loss: 
        /// </summary>
        /// <returns>True if the computation is successfull.</returns>
        private bool computeRoundingLoss3()
        {

            // A halfedge gets a solver variable when at least one endpoint is interior, and −1
            // when both are on the boundary. A halfedge and its pair share endpoints, so both get
            // an index or neither does.
            halfedgeVariableIndex = new int[ptMesh.Halfedges.Count];
            int currentVarId = 0;
            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
            {
                if (ptMesh.Vertices.IsBoundary(ptMesh.Halfedges.EndVertex(hid)) && ptMesh.Vertices.IsBoundary(ptMesh.Halfedges[hid].StartVertex))
                {
                    halfedgeVariableIndex[hid] = -1;
                }
                else
                {
                    halfedgeVariableIndex[hid] = currentVarId;
                    currentVarId++;
                }
            }
            nVarsDevelopable = currentVarId;

            //count EqualityConstraintts+1 for epsilon
            nEqualityConstraints = 0;
            // One equality row per halfedge whose end vertex is interior, the same test
            // nlcfunc3_jac uses to emit rows.
            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
            {
                if (ptMesh.Vertices.IsBoundary(ptMesh.Halfedges.EndVertex(hid)))
                { }
                else nEqualityConstraints++;

            }

            //count InequalityConstraints+1 for epsilon
            nInequalityConstraints = nVarsDevelopable;


            // Recomputes each limit as ComputeRoundingMain does: the signed distance from the face
            // center to the halfedge's line.
            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
            {
                if (ptMesh.Halfedges.IsBoundary(hid))
                {
                }
                else
                {
                    // faceNormal × direction lies in the face, perpendicular to the edge, so its
                    // dot product with the offset to the face center gives that distance. For a
                    // unit square it is 0.5, and its sign depends on how the face is oriented
                    // relative to its normal.
                    Vector3d halfedgeVector = -halfEdgeDirections3D[hid];
                    Vector3d faceNormal = faceNormals[ptMesh.Halfedges[hid].AdjacentFace];

                    Vector3d parityVector = Vector3d.CrossProduct(faceNormal, -halfedgeVector);

                    Point3d startingVertex = ptMesh.Vertices[ptMesh.Halfedges[hid].StartVertex].ToPoint3d();
                    Point3d faceCenter = ptMesh.Faces.GetFaceCenter(ptMesh.Halfedges[hid].AdjacentFace).ToPoint3d();

                    //maximal distance between startingvertex and the line betwee the facecenter of edge (startingvertex, nextvertex) 

                    maxRoundingDistance[hid] = Vector3d.Multiply(parityVector, faceCenter - startingVertex);
                }
            }

            //compute the maximal rounding loss with the maxRoundingDistance
            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
            {
                if (ptMesh.Halfedges.IsBoundary(hid))
                {
                }
                else
                {
                    // A negative pair index or a pair without a face skips the edge, leaving its
                    // caps at 0.
                    int hidPair = ptMesh.Halfedges.GetPairHalfedge(hid);

                    if (hidPair < 0 || ptMesh.Halfedges.IsBoundary(hidPair))
                        continue;
                    // rA is the angle between the two face normals, which is π minus the rounding
                    // angle. distA = limit/tan(rA/2) is the radius whose tangent point reaches the
                    // limit, curlengthA = distA·rA/2 is half its arc, and lossA is the limit minus
                    // that half arc. For a cube edge with limit 0.5 this gives a radius of 0.5, a
                    // half arc of 0.393 and a loss of 0.107.
                    double rA = Math.Acos(Vector3d.Multiply(faceNormals[ptMesh.Halfedges[hid].AdjacentFace], faceNormals[ptMesh.Halfedges[hidPair].AdjacentFace]));
                    double distA = maxRoundingDistance[hid] / Math.Tan((rA) * 0.5);
                    double curlengthA = distA * (rA) * 0.5;
                    double lossA = (maxRoundingDistance[hid] - curlengthA);

                    double distB = maxRoundingDistance[hidPair] / Math.Tan((rA) * 0.5);
                    double curlengthB = distB * (rA) * 0.5;
                    double lossB = (maxRoundingDistance[hidPair] - curlengthB);
                    // A negative loss only prints a message at verbosity above 2; the values are
                    // still used.
                    if (lossA < 0 || lossB < 0)
                    {
                        if (verbosity>2)
                        RhinoApp.WriteLine("sth is wrong");
                    }

                    // Both halfedges of the edge get twice the smaller side's loss, so the cap
                    // fits the narrower face. In the cube example both get 0.215.
                    if (lossA < lossB)
                    {
                        maxRoundingLoss[hid] = 2 * lossA;
                        maxRoundingLoss[hidPair] = 2 * lossA;
                    }
                    else
                    {
                        maxRoundingLoss[hid] = 2 * lossB;
                        maxRoundingLoss[hidPair] = 2 * lossB;
                    }

                }
            }


            //set new bounds

            double p = 0.5;

            // Verbosity above 3 prints the variable and constraint counts.
            if (verbosity > 3)
            {
                RhinoApp.WriteLine("current varid {0}", currentVarId);
                RhinoApp.WriteLine("nEqualityConstraints {0}", nEqualityConstraints);
                RhinoApp.WriteLine("nInequalityConstraints {0}", nInequalityConstraints);
            }
            // Each variable starts at p = 0.5 of its cap.
            double[] X = new double[nVarsDevelopable + 2];
            double[] S = new double[nVarsDevelopable + 2];
            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
            {
                if (halfedgeVariableIndex[hid] < 0)
                    continue;
                int varId = halfedgeVariableIndex[hid];
                X[varId] = p * maxRoundingLoss[hid];
                S[varId] = 1;
            }




            // The bound starts at the smallest cap of all halfedges. Halfedges without faces keep
            // 0 in maxRoundingLoss, so on a mesh with a boundary the starting bound is 0.
            X[nVarsDevelopable] = maxRoundingLoss.Min();
            S[nVarsDevelopable] = 1;



            if (verbosity > 2)
            {
                RhinoApp.WriteLine("x0 {0}", alglib.ap.format(X, 4));
                RhinoApp.WriteLine("s {0}", alglib.ap.format(S, 2));

            }
            // The solver stops when its steps fall below 1e-9; maxits 0 means ALGLIB sets no
            // iteration limit.
            double epsx = 0.000000001;
            int maxits = 0;


            // n = nVarsDevelopable + 1: the halfedge variables plus the bound.
            alglib.minnlccreate(nVarsDevelopable + 1, X, out alglib.minnlcstate state);
            alglib.minnlcsetcond(state, epsx, maxits);

            double rho = 1000;
            int outerits = 5;

            // Augmented Lagrangian with penalty 1000 and 5 outer iterations.
            alglib.minnlcsetalgoaul(state, rho, outerits);
            // nEqualityConstraints equality rows and 2·nVarsDevelopable inequality rows; both
            // counts must match the rows nlcfunc3_jac fills.
            alglib.minnlcsetnlc(state, nEqualityConstraints, 2*nVarsDevelopable);



            // OptGuard monitors smoothness and compares the analytic Jacobian with numerical
            // differences at step 0.00001. Its report is only fetched at verbosity above 2.
            alglib.minnlcoptguardsmoothness(state);
            alglib.minnlcoptguardgradient(state, 0.00001);


            // The two nulls are the optional progress callback and the user object, so obj is null
            // inside the callback.
            alglib.minnlcoptimize(state, nlcfunc3_jac, null, null);
            alglib.minnlcresults(state, out double[] x, out alglib.minnlcreport rep);

            if (verbosity>2) RhinoApp.WriteLine("{0}", alglib.ap.format(x, 5));

           
               
            // The diagnostic block prints whether OptGuard suspects a wrong Jacobian entry, and if
            // so the row, the variable and the difference between the analytic and numerical
            // values.
            if (verbosity>2)
            {
                alglib.optguardreport ogrep = default(alglib.optguardreport);
                alglib.minnlcoptguardresults(state, ref ogrep);
                RhinoApp.WriteLine("bad grad {0}", ogrep.badgradsuspected);
                if (ogrep.badgradsuspected)
                {
                    RhinoApp.WriteLine("bad grad fix {0}", ogrep.badgradfidx);
                    RhinoApp.WriteLine("bad grad vix{0}", ogrep.badgradvidx);
                    RhinoApp.WriteLine("bad grad base{0}", alglib.ap.format(ogrep.badgradxbase, 2));
                    RhinoApp.WriteLine("bad grad base{0}", ogrep.badgraduser[ogrep.badgradfidx, ogrep.badgradvidx] - ogrep.badgradnum[ogrep.badgradfidx, ogrep.badgradvidx]);
                }

                RhinoApp.WriteLine("{0}", ogrep.badgradsuspected);
                RhinoApp.WriteLine("{0}", ogrep.nonc0suspected);
                RhinoApp.WriteLine("{0}", ogrep.nonc1suspected);

                RhinoApp.WriteLine();
            }

            // Any negative halfedge variable makes the whole rounding fail; the bound at index
            // nVarsDevelopable is not tested.
            for (int i = 0; i < nVarsDevelopable; i++)
            {
                if (x[i] < 0)
                {
                    RhinoApp.WriteLine("failed");
                    return false;
                }
            }
      

            // Converts the solved values back to sizes for each halfedge that has a variable.
            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
            {
                if (halfedgeVariableIndex[hid] < 0)
                    continue;

                int varId = halfedgeVariableIndex[hid];
                int varIdpair = halfedgeVariableIndex[ptMesh.Halfedges.GetPairHalfedge(hid)];

                // The loss is radiusPercentage times the mean of the halfedge's value and its
                // pair's value, halved to undo the doubling in the caps. With both at the cube cap
                // of 0.215 and radiusPercentage 1, the loss is 0.107.
                roundingMaterialLoss[hid] = radiusPercentage * (x[varId] + x[varIdpair]) * 0.25;
                // These lines invert the loss formula: first the half arc, then the tangent
                // distance d = 2·loss/((π − a)·tan(a/2) − 2) taken as an absolute value, then the
                // radius d·tan(a/2). The cube example gives a half arc of 0.393, a distance of 0.5
                // and a radius of 0.5, the full face-center limit.
                roundingArcLength[hid] = (roundingAngle[hid] - Math.PI) * roundingMaterialLoss[hid] * Math.Tan(roundingAngle[hid] / 2.0) / (-2 + (-roundingAngle[hid] + Math.PI) * Math.Tan(roundingAngle[hid] / 2.0));
                roundingDistance[hid] = Math.Abs(2.0 * roundingMaterialLoss[hid] / (-2.0 + (-roundingAngle[hid] + Math.PI) * Math.Tan(roundingAngle[hid] / 2.0)));
                roundingRadius[hid] = Math.Abs(roundingDistance[hid] / Math.Tan(Math.PI*0.5 - roundingAngle[hid] / 2.0));
                roundingDistanceAxis[hid] = Math.Sqrt(roundingDistance[hid] * roundingDistance[hid] + roundingRadius[hid] * roundingRadius[hid]);
            }
         

            return true;
        }

        /// <summary>
        /// Computes the rounding of a mesh and stores it in roundedMesh,ControlPointsCylinders and in ControlPonitsCreaseCurves
        /// </summary>
        /// <returns>True if computation is sucessfull </returns>
        public bool ComputeRoundingMain()
        {

            // Needs SetMesh first. The limit for each halfedge with a face is the signed in-plane
            // distance from the face center to the edge line; the sizing options all read it.
            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
            {
                if (ptMesh.Halfedges.IsBoundary(hid))
                {
                }
                else
                {
                    Vector3d halfedgeVector = -halfEdgeDirections3D[hid];
                    Vector3d faceNormal = faceNormals[ptMesh.Halfedges[hid].AdjacentFace];

                    Vector3d parityVector = Vector3d.CrossProduct(faceNormal, -halfedgeVector);

                    Point3d startingVertex = ptMesh.Vertices[ptMesh.Halfedges[hid].StartVertex].ToPoint3d();
                    Point3d faceCenter = ptMesh.Faces.GetFaceCenter(ptMesh.Halfedges[hid].AdjacentFace).ToPoint3d();

                    //maximal distance between startingvertex and the line betwee the facecenter of edge (startingvertex, nextvertex) 

                    maxRoundingDistance[hid] = Vector3d.Multiply(parityVector, faceCenter - startingVertex);
                }

            }

            //compute the parity and the rounding angle of each interior halfedge
            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
            {
                // Only halfedges with faces on both sides get a parity and an angle. The others
                // keep 0, and later loops skip them with the same test.
                if (ptMesh.Halfedges.IsBoundary(hid) || ptMesh.Halfedges.IsBoundary(ptMesh.Halfedges.GetPairHalfedge(hid)))
                {
                }
                else
                {
                    int adjacentFace1 = ptMesh.Halfedges[hid].AdjacentFace;
                    int adjacentFace2 = ptMesh.Halfedges[ptMesh.Halfedges.GetPairHalfedge(hid)].AdjacentFace;
                    Point3d p_1 = ptMesh.Vertices[ptMesh.Halfedges[hid].StartVertex].ToPoint3d();
                    Point3d p_2 = ptMesh.Vertices[ptMesh.Halfedges.EndVertex(hid)].ToPoint3d();
                    Vector3d edgeDir = p_2 - p_1;
                    edgeDir.Unitize();
                    // edgeNormal lies in face 1, perpendicular to the edge.
                    Vector3d edgeNormal = Vector3d.CrossProduct(edgeDir, faceNormals[adjacentFace1]);

                    // Parity is minus the sign of atan2(n2·edgeNormal, n2·n1); when n2·edgeNormal
                    // is not zero, that is minus its sign. It records which way the second face
                    // bends away from face 1, and it later places the cylinder axis on that side.
                    halfedgeParities[hid] = -Math.Sign(Math.Atan2(Vector3d.Multiply(faceNormals[adjacentFace2], edgeNormal), Vector3d.Multiply(faceNormals[adjacentFace2], faceNormals[adjacentFace1])));
                    // Any positive parity sets isConvex to false.
                    if (halfedgeParities[hid] > 0)
                        isConvex = false;

                    // Nearly coplanar neighbours, with less than 1e-6 between their normals, abort
                    // the whole rounding with false.
                    if (Math.Abs(Math.Acos(Vector3d.Multiply(faceNormals[adjacentFace1], faceNormals[adjacentFace2]))) < 1e-6)
                    {
                        RhinoApp.WriteLine("rounding angle too small, clean up mesh! {0}", Math.Acos(Vector3d.Multiply(faceNormals[adjacentFace1], faceNormals[adjacentFace2])));
                        return false;
                    }

                    // The rounding angle a is π minus the angle between the normals, which is the
                    // angle between the two faces. A cube edge gives π/2, and an edge with 30°
                    // between its normals gives 5π/6.
                    roundingAngle[hid] = Math.PI - Math.Acos(Vector3d.Multiply(faceNormals[adjacentFace1], faceNormals[adjacentFace2]));
                    if (roundingAngle[hid] < 0)
                        roundingAngle[hid] = roundingAngle[hid] + 2 * Math.PI;
                }
            }

            // Option 0 rounds with an equal radius, 1 with an equal tangent distance, and 2 with
            // the optimized loss. Any other value leaves the size arrays as they are, which is
            // zero after SetMesh. radiusPercentage defaults to 0, so it must be set for sizes
            // above zero.
            switch (roundingOption)
            {
                case 0:
                    computeEqualRoundingRadius();
                    break;
                case 1:
                    computeEqualRoundingDistance();
                    break;
                case 2:
                    // A failed optimization ends the rounding with false before any geometry is
                    // built.
                    if (!computeRoundingLoss3())
                        return false;
                    break;
            }




            // Verbosity above 2 prints every size for each halfedge with a face.
            if (verbosity > 2)
            {
                for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
                {
                    if (ptMesh.Halfedges.IsBoundary(hid))
                    {
                    }
                    else
                    {
                        RhinoApp.WriteLine("roundingAngle {0}", roundingAngle[hid]);
                        RhinoApp.WriteLine("roundingArcLength {0}", roundingArcLength[hid]);
                        RhinoApp.WriteLine("roundingDistance {0}", roundingDistance[hid]);
                        RhinoApp.WriteLine("roundingRad {0}", roundingRadius[hid]);
                        RhinoApp.WriteLine("roundingDistanceAxis {0}",roundingDistanceAxis[hid]);
                    }
                }
            }
      


            // Samples one arc per halfedge with faces on both sides, so each edge is sampled
            // twice, once from each side.
            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
            {
                if (ptMesh.Halfedges.IsBoundary(hid) ||  ptMesh.Halfedges.IsBoundary(ptMesh.Halfedges.GetPairHalfedge(hid)))
                {
                }
                else
                {

                    // The arc lies in the plane through the edge midpoint that is perpendicular to
                    // the edge.
                    int adjacentFace1 = ptMesh.Halfedges[hid].AdjacentFace;
                    int adjacentFace2 = ptMesh.Halfedges[ptMesh.Halfedges.GetPairHalfedge(hid)].AdjacentFace;
                    Point3d p_1 = ptMesh.Vertices[ptMesh.Halfedges[hid].StartVertex].ToPoint3d();
                    Point3d p_2 = ptMesh.Vertices[ptMesh.Halfedges.EndVertex(hid)].ToPoint3d();
                    Point3d midPoint = (p_1 + p_2) / 2.0;
                    // dir1 bisects the two face normals, and the cylinder axis lies along it. dir3
                    // is face 1's in-plane perpendicular to the edge, from which the arc angle is
                    // measured.
                    Vector3d dir1 = faceNormals[adjacentFace1] + faceNormals[adjacentFace2];
                    dir1.Unitize();
                    Vector3d dir2 = (p_2 - p_1);
                    dir2.Unitize();
                    Vector3d dir3 = Vector3d.CrossProduct(dir2, faceNormals[adjacentFace1]);

                    for (int i = 0; i < nsamplepoints; i++)
                    {
                        // The axis point sits roundingDistanceAxis from the midpoint along the
                        // bisector, on the side set by parity; it is the same for every sample.
                        Point3d p = new Point3d(midPoint + halfedgeParities[hid] * roundingDistanceAxis[hid] * dir1);
                        // alpha runs from π to π + parity·(π − a) in nsamplepoints − 1 = 39 equal
                        // steps, so the arc sweeps the angle between the face normals.
                        double alpha = (Math.PI) + (halfedgeParities[hid] * (Math.PI - roundingAngle[hid]) / (nsamplepoints - 1) * (i));
                        // At the first sample cos α = −1 and sin α = 0, so the point is p −
                        // parity·r·n1, a distance r from the axis along face 1's normal. Index 0
                        // therefore belongs to the halfedge's own face.
                        controlPointsCylinders[hid, i] = new Point3d(p + halfedgeParities[hid] * roundingRadius[hid] * (Math.Cos(alpha) * (faceNormals[adjacentFace1]) - Math.Sin(alpha) * (dir3)));
                        // Provisional crease points: the arc shifted by half the edge vector, into
                        // the perpendicular plane through the end vertex. computeCreaseCurves uses
                        // their first and last samples as line directions, then replaces them for
                        // the halfedges it processes.
                        controlPointsCreaseCurves[hid, i] = controlPointsCylinders[hid, i] + ((p_2 - p_1) / 2.0);
                    }
                } //end else
            } // end for i halfedges.size

            // Vertex rounding, crease curves and boundary patches follow; their result becomes
            // this method's result.
            return computeCreaseCurves();
        }
        /// <summary>
        /// Sets the rounding option: 0 equal rounding radius, 1 equal rounding distance, 2 optimized rounding loss
        /// </summary>
        public void SetRoundingOption(int option)
        {
            roundingOption = option;
        }

        #endregion



        #region Vertex Rounding


        public void nlcfuncVN_jac(double[] x, double[] fi, double[,] jac, object obj)
        {
            // ALGLIB callback for computeVertexNormal. x = (t, d), where t is a margin and d =
            // (x1, x2, x3) is a direction. fi[0] = −t maximizes the margin, and fi[1] keeps d at
            // unit length. Each further row requires t ≤ d·e for an incoming halfedge direction e,
            // or t ≤ sgnFaces·d·n for an adjacent face normal n.
            int vid = currentVid;
            int[] vfids = ptMesh.Vertices.GetVertexFaces(vid);
            int[] incomingHalfEdges = ptMesh.Vertices.GetIncomingHalfedges(vid);

            Vector3d currentDir = new Vector3d(x[1], x[2], x[3]);

            fi[0] = -x[0];
            jac[0, 0] = -1;


            fi[1] = Vector3d.Multiply(currentDir, currentDir) - 1;
            jac[1, 1] = 2 * x[1];
            jac[1, 2] = 2 * x[2];
            jac[1, 3] = 2 * x[3];

            // Rows 2 to k + 1 cover the k incoming halfedges and the rows after them cover the
            // faces; the total matches minnlcsetnlc(state, 1, k + faces).
            for (int i = 0; i < incomingHalfEdges.Length; i++)
            {
                fi[i + 2] = x[0] - Vector3d.Multiply(currentDir, halfEdgeDirections3D[incomingHalfEdges[i]]);

                jac[i + 2, 0] = 1;
                jac[i + 2, 1] = -halfEdgeDirections3D[incomingHalfEdges[i]].X;
                jac[i + 2, 2] = -halfEdgeDirections3D[incomingHalfEdges[i]].Y;
                jac[i + 2, 3] = -halfEdgeDirections3D[incomingHalfEdges[i]].Z;
            }

            for (int i = 0; i < vfids.Length; i++)
            {
                fi[incomingHalfEdges.Length + i + 2] = x[0] - sgnFaces * Vector3d.Multiply(currentDir, faceNormals[vfids[i]]);

                jac[incomingHalfEdges.Length + i + 2, 0] = 1;
                jac[incomingHalfEdges.Length + i + 2, 1] = -sgnFaces * faceNormals[vfids[i]].X;
                jac[incomingHalfEdges.Length + i + 2, 2] = -sgnFaces * faceNormals[vfids[i]].Y;
                jac[incomingHalfEdges.Length + i + 2, 3] = -sgnFaces * faceNormals[vfids[i]].Z;
            }
        }

        /// <summary>
        /// Shared with the callbacks. sgnFaces flips face normals to agree with the average
        /// incoming direction, and currentVid names the vertex being solved. Each compute method
        /// sets them before optimizing, so solves must not interleave.
        /// </summary>
        private int sgnFaces = 1;
        private int currentVid = -1;

        /// <summary>
        /// computes the normal vector at a vertex of a given mesh, stores it in vertexNormals[vid]
        /// </summary>
        private void computeVertexNormal(int vid)
        {
            // Finds the unit direction whose smallest dot product with the vertex's incoming
            // halfedge directions and face normals is largest. At a cube corner where both sets
            // are the three axes, the result is (1,1,1)/√3 with a margin of 1/√3 ≈ 0.577.
            int[] vfids = ptMesh.Vertices.GetVertexFaces(vid);
            int[] incomingHalfEdges = ptMesh.Vertices.GetIncomingHalfedges(vid);

            currentVid = vid;


            //compute an initial estimate of the normal direction

            //start with average of all vertex incoming halfedge directions
            Vector3d avghedirs = new Vector3d(0, 0, 0);
            //initial guess is average of all halfedges
            for (int i = 0; i < incomingHalfEdges.Length; i++)
                avghedirs += halfEdgeDirections3D[incomingHalfEdges[i]];
            // Incoming directions point toward the vertex, so their average points past it. It
            // seeds the solver and must not be zero, because its length is the divisor.
            avghedirs /= avghedirs.Length;

            //start with average face normals
            Vector3d faceNormalSum = new Vector3d(0, 0, 0);

            // The summed face normals are only used to pick the sign of the face rows.
            for (int i = 0; i < vfids.Length; i++)
                faceNormalSum += faceNormals[vfids[i]];
            faceNormalSum /= faceNormalSum.Length;

            Vector3d startVector = avghedirs;
            // If the summed face normals point against the average incoming direction, every face
            // row uses −n, so both face orientations yield the same rows.
            if (Vector3d.Multiply(faceNormalSum, avghedirs) < 0) sgnFaces = -1;
            else sgnFaces = 1;

            // Starts with margin 0 and the average incoming direction.
            double[] X = { 0, startVector.X, startVector.Y, startVector.Z };
            double epsx = 0.0000000001;
            int maxits = 0;

            alglib.minnlccreate(4, X, out alglib.minnlcstate state);
            alglib.minnlcsetcond(state, epsx, maxits);


            double rho = 1000;
            int outerits = 5;
            alglib.minnlcsetalgoaul(state, rho, outerits);
            // One equality row (unit length) and one inequality row per incoming halfedge and per
            // face.
            alglib.minnlcsetnlc(state, 1, incomingHalfEdges.Length + vfids.Length);
            alglib.minnlcoptguardsmoothness(state);
            alglib.minnlcoptguardgradient(state, 0.00001);
            alglib.minnlcoptimize(state, nlcfuncVN_jac, null, null);
            alglib.minnlcresults(state, out double[] x, out alglib.minnlcreport rep);
            if (verbosity>2) RhinoApp.WriteLine("{0}", alglib.ap.format(x, 5));

           

            // Normalized again, since the equality only holds within the solver's tolerance.
            Vector3d ndir = new Vector3d(x[1], x[2], x[3]);
            ndir.Unitize();
            vertexNormals[vid] = ndir;

         
            // A margin below 0.003 marks the vertex as type −1, which later gets flat quarter
            // patches; otherwise it is type 1 and is rounded around an apex. The cube corner's
            // 0.577 gives type 1.
            if (x[0] < 0.003)
                vertexType[vid] = -1;
            else vertexType[vid] = 1;

        }

        /// <summary>
        /// lex3 jacobian, 2017.09.29
        /// </summary>
        public void nlcfuncVNHE_jac(double[] x, double[] fi, double[,] jac, object obj)
        {
            // Same row layout as nlcfuncVN_jac but without the face rows, so the inequality rows
            // number the incoming halfedges.
            int vid = currentVid;
            int[] incomingHalfEdges = ptMesh.Vertices.GetIncomingHalfedges(vid);
            Vector3d currentDir = new Vector3d(x[1], x[2], x[3]);

            fi[0] = -x[0];
            jac[0, 0] = -1;


            fi[1] = Vector3d.Multiply(currentDir, currentDir);
            jac[1, 1] = 2 * x[1];
            jac[1, 2] = 2 * x[2];
            jac[1, 3] = 2 * x[3];

            for (int i = 0; i < incomingHalfEdges.Length; i++)
            {
                fi[i + 2] = x[0] - Vector3d.Multiply(currentDir, halfEdgeDirections3D[incomingHalfEdges[i]]);

                jac[i + 2, 0] = 1;
                jac[i + 2, 1] = -halfEdgeDirections3D[incomingHalfEdges[i]].X;
                jac[i + 2, 2] = -halfEdgeDirections3D[incomingHalfEdges[i]].Y;
                jac[i + 2, 3] = -halfEdgeDirections3D[incomingHalfEdges[i]].Z;
            }
        }

        /// <summary>
        /// 2017.09.29
        /// </summary>
        private void computeVertexNormalHE(int vid)
        {
            // Halfedge-only counterpart of computeVertexNormal. It stores the direction in
            // vertexNormalsHE and sets vertexType with a threshold of 0.001. Its OptGuard summary
            // is printed at any verbosity, and the smoothness flags only above 2.
            int[] incomingHalfEdges = ptMesh.Vertices.GetIncomingHalfedges(vid);

            currentVid = vid;


            //compute an initial estimate of the normal direction

            //start with average of all vertex incoming halfedge directions
            Vector3d avghedirs = new Vector3d(0, 0, 0);
            //initial guess is average of all halfedges
            for (int i = 0; i < incomingHalfEdges.Length; i++)
                avghedirs += halfEdgeDirections3D[incomingHalfEdges[i]];
            avghedirs /= avghedirs.Length;

            double[] X = { 0, avghedirs.X, avghedirs.Y, avghedirs.Z };
            double epsx = 0.000000001;
            int maxits = 0;

            alglib.minnlccreate(4, X, out alglib.minnlcstate state);
            alglib.minnlcsetcond(state, epsx, maxits);


            double rho = 1000;
            int outerits = 5;
            alglib.minnlcsetalgoaul(state, rho, outerits);
            alglib.minnlcsetnlc(state, 1, incomingHalfEdges.Length);
            alglib.minnlcoptguardsmoothness(state);
            alglib.minnlcoptguardgradient(state, 0.00001);
            alglib.minnlcoptimize(state, nlcfuncVNHE_jac, null, null);
            alglib.minnlcresults(state, out double[] x, out alglib.minnlcreport rep);
            if (verbosity > 2) RhinoApp.WriteLine("{0}", alglib.ap.format(x, 5));
            Vector3d ndir = new Vector3d(x[1], x[2], x[3]);
            ndir.Unitize();
            vertexNormalsHE[vid] = ndir;
            if (x[0] < 0.001)
                vertexType[vid] = -1;
            else vertexType[vid] = 1;


            // The OptGuard report is fetched and printed here regardless of verbosity.
            alglib.optguardreport ogrep = default(alglib.optguardreport);
            alglib.minnlcoptguardresults(state, ref ogrep);
            RhinoApp.WriteLine("bad grad {0}", ogrep.badgradsuspected);
            if (ogrep.badgradsuspected)
            {
                RhinoApp.WriteLine("bad grad {0}", ogrep.badgradfidx);
                RhinoApp.WriteLine("bad grad {0}", ogrep.badgradvidx);
                RhinoApp.WriteLine("bad grad num{0}", ogrep.badgradnum[ogrep.badgradfidx, ogrep.badgradvidx]);
                RhinoApp.WriteLine("bad grad user{0}", ogrep.badgraduser[ogrep.badgradfidx, ogrep.badgradvidx]);
            }

            if (verbosity > 2)
            {
                RhinoApp.WriteLine("{0}", ogrep.badgradsuspected);
                RhinoApp.WriteLine("{0}", ogrep.nonc0suspected);
                RhinoApp.WriteLine("{0}", ogrep.nonc1suspected);

                RhinoApp.WriteLine();
            }

        }
        /// <summary>
        /// lex3 jacobian
        /// </summary>
        public void nlcfuncVNF_jac(double[] x, double[] fi, double[,] jac, object obj)
        {

            // Face-only counterpart: the rows after the first two require the margin to stay at or
            // below d·n for each adjacent face, without a sign flip.
            int vid = currentVid;
            int[] vfids = ptMesh.Vertices.GetVertexFaces(vid);

            Vector3d currentDir = new Vector3d(x[1], x[2], x[3]);



            fi[0] = -x[0];
            jac[0, 0] = -1;


            fi[1] = Vector3d.Multiply(currentDir, currentDir);
            jac[1, 1] = 2 * x[1];
            jac[1, 2] = 2 * x[2];
            jac[1, 3] = 2 * x[3];
            for (int i = 0; i < vfids.Length; i++)
            {
                fi[i + 2] = x[0] - Vector3d.Multiply(currentDir, faceNormals[vfids[i]]);

                jac[i + 2, 0] = 1;
                jac[i + 2, 1] = -faceNormals[vfids[i]].X;
                jac[i + 2, 2] = -faceNormals[vfids[i]].Y;
                jac[i + 2, 3] = -faceNormals[vfids[i]].Z;
            }
        }
        
        /// <summary>
        /// 2017.12.29
        /// </summary>
        private void computeVertexNormalFaces(int vid)
        {
            // Face-only counterpart of computeVertexNormal. It is seeded with the average incoming
            // direction, stores the direction in vertexNormalsF and uses a threshold of 0.001.
            int[] vfids = ptMesh.Vertices.GetVertexFaces(vid);
            int[] incomingHalfEdges = ptMesh.Vertices.GetIncomingHalfedges(vid);

            currentVid = vid;


            //compute an initial estimate of the normal direction

            //start with average of all vertex incoming halfedge directions
            Vector3d avghedirs = new Vector3d(0, 0, 0);
            //initial guess is average of all halfedges
            for (int i = 0; i < incomingHalfEdges.Length; i++)
                avghedirs += halfEdgeDirections3D[incomingHalfEdges[i]];
            avghedirs /= avghedirs.Length;

            double[] X = { 0, avghedirs.X, avghedirs.Y, avghedirs.Z };
            double epsx = 0.000000001;
            int maxits = 0;

            alglib.minnlccreate(4, X, out alglib.minnlcstate state);
            alglib.minnlcsetcond(state, epsx, maxits);


            double rho = 1000;
            int outerits = 5;
            alglib.minnlcsetalgoaul(state, rho, outerits);
            alglib.minnlcsetnlc(state, 1, vfids.Length);
            alglib.minnlcoptguardsmoothness(state);
            alglib.minnlcoptguardgradient(state, 0.00001);
            alglib.minnlcoptimize(state, nlcfuncVNF_jac, null, null);
            alglib.minnlcresults(state, out double[] x, out alglib.minnlcreport rep);
            if (verbosity > 2) RhinoApp.WriteLine("{0}", alglib.ap.format(x, 5));
            Vector3d ndir = new Vector3d(x[1], x[2], x[3]);
            ndir.Unitize();
            vertexNormalsF[vid] = ndir;
            if (x[0] < 0.001)
                vertexType[vid] = -1;
            else vertexType[vid] = 1;

            // The margin is printed at any verbosity.
            RhinoApp.WriteLine("angle {0}", x[0]);


            alglib.optguardreport ogrep = default(alglib.optguardreport);
            alglib.minnlcoptguardresults(state, ref ogrep);
            RhinoApp.WriteLine("bad grad {0}", ogrep.badgradsuspected);
            if (ogrep.badgradsuspected)
            {
                RhinoApp.WriteLine("bad grad {0}", ogrep.badgradfidx);
                RhinoApp.WriteLine("bad grad {0}", ogrep.badgradvidx);
                RhinoApp.WriteLine("bad grad num{0}", ogrep.badgradnum[ogrep.badgradfidx, ogrep.badgradvidx]);
                RhinoApp.WriteLine("bad grad user{0}", ogrep.badgraduser[ogrep.badgradfidx, ogrep.badgradvidx]);
            }
            if (verbosity > 2)
            {
                RhinoApp.WriteLine("{0}", ogrep.badgradsuspected);
                RhinoApp.WriteLine("{0}", ogrep.nonc0suspected);
                RhinoApp.WriteLine("{0}", ogrep.nonc1suspected);

                RhinoApp.WriteLine();
            }

        }
        #endregion


        #region rounding finish

        public void nlcfuncOpen2_jac(double[] x, double[] fi, double[,] jac, object obj)
        {
            // ALGLIB callback for computeApexOpen2, where x is only the 3D apex. fi[0] is its
            // squared distance from the stored apex. All 8 rows per incoming halfedge are
            // inequalities (≤ 0), matching minnlcsetnlc(state, 0, 8·offset).
            int vid = currentVid;
            // A boundary vertex only prints a message; evaluation continues.
            if (ptMesh.Vertices.IsBoundary(vid))
                RhinoApp.WriteLine("no boundary accepted in nlc");

            int[] halfedges = ptMesh.Vertices.GetIncomingHalfedges(vid);
            int offset = halfedges.Length;
            // Same rotational walk as in computeCreaseCurves, so index i names the same halfedge
            // in every apex method.
            for (int i = 1; i < offset; i++)
            {
                halfedges[i] = ptMesh.Halfedges[ptMesh.Halfedges.GetPairHalfedge(halfedges[i - 1])].PrevHalfedge;
            }

            Point3d aPos = new Point3d(x[0], x[1],x[2]);
            Point3d aPosStart = apices3D[vid];

            double lambda = 1;

            // With lambda 1 the objective is exactly the squared move, and the jac row is its
            // gradient.
            fi[0] = lambda * (Vector3d.Multiply(aPos - aPosStart, aPos - aPosStart));
            jac[0, 0] = 2 * lambda * (aPos.X - aPosStart.X);
            jac[0, 1] = 2 * lambda * (aPos.Y - aPosStart.Y);
            jac[0, 2] = 2 * lambda * (aPos.Z - aPosStart.Z);

            for (int i = 0; i < offset; i++)
            {
                int currentHalfedge = halfedges[i];

                // First, last and middle (index 20 of 40) arc samples of this halfedge's strip.
                Point3d controlPointRect = controlPointsCylinders[currentHalfedge, 0];
                Point3d controlPointRect2 = controlPointsCylinders[currentHalfedge, nsamplepoints - 1];
                Point3d controlPointRect3 = controlPointsCylinders[currentHalfedge, nsamplepoints / 2];

                // The same three samples in the developed layout.
                Point3d controlPointRect2D = controlPointsCylinders2D[currentHalfedge, 0];
                Point3d controlPointRect2D2 = controlPointsCylinders2D[currentHalfedge, nsamplepoints - 1];
                Point3d controlPointRect2D3 = controlPointsCylinders2D[currentHalfedge, nsamplepoints / 2];

                int pairHid = ptMesh.Halfedges.GetPairHalfedge(currentHalfedge);
                int prevPairHid = ptMesh.Halfedges[pairHid].PrevHalfedge;

                // Corner points where strip lines meet: this halfedge's own corner and that of
                // prevPairHid, the next incoming halfedge around the vertex.
                Point3d roundingPoint = quaterRoundedPlanes[currentHalfedge, 1];
                Point3d roundingPoint2 = quaterRoundedPlanes[prevPairHid, 1];

                Vector3d preIncomingEdge = halfEdgeDirections3D[currentHalfedge];

                Vector3d preIncomingEdge2D = halfEdgeDirections2D[currentHalfedge];

         

                // Row 8i+1: the apex's offset from the middle sample along the 3D edge direction
                // may not exceed the developed apex's offset along the 2D direction. The row is
                // linear in the apex, so its gradient is the edge direction.
                fi[8 * i + 1] = -Vector3d.Multiply(apices2D[vid] - controlPointRect2D3, preIncomingEdge2D) + Vector3d.Multiply(aPos - controlPointRect3, preIncomingEdge);
                
                jac[8 * i + 1, 0] = preIncomingEdge.X;
                jac[8 * i + 1, 1] = preIncomingEdge.Y;
                jac[8 * i + 1, 2] = preIncomingEdge.Z;


                // Rows 8i+2 to 8i+4: the 3D squared distance from the apex to the first, last and
                // middle samples may not exceed the matching developed squared distance.
                fi[8 * i + 2] = Vector3d.Multiply(aPos - controlPointRect, aPos - controlPointRect) - Vector3d.Multiply(apices2D[vid] - controlPointRect2D, apices2D[vid] - controlPointRect2D);
                              
                jac[8 * i + 2, 0] = 2 * (aPos.X - controlPointRect.X);
                jac[8 * i + 2, 1] = 2 * (aPos.Y - controlPointRect.Y);
                jac[8 * i + 2, 2] = 2 * (aPos.Z - controlPointRect.Z);


                fi[8 * i + 3] = Vector3d.Multiply(aPos - controlPointRect2, aPos - controlPointRect2) - Vector3d.Multiply(apices2D[vid] - controlPointRect2D2, apices2D[vid] - controlPointRect2D2);
                              
                jac[8 * i + 3, 0] = 2 * (aPos.X - controlPointRect2.X);
                jac[8 * i + 3, 1] = 2 * (aPos.Y - controlPointRect2.Y);
                jac[8 * i + 3, 2] = 2 * (aPos.Z - controlPointRect2.Z);
             


                fi[8 * i + 4] = Vector3d.Multiply(aPos - controlPointRect3, aPos - controlPointRect3) - Vector3d.Multiply(apices2D[vid] - controlPointRect2D3, apices2D[vid] - controlPointRect2D3);
                              
                jac[8 * i + 4, 0] = 2 * (aPos.X - controlPointRect3.X);
                jac[8 * i + 4, 1] = 2 * (aPos.Y - controlPointRect3.Y);
                jac[8 * i + 4, 2] = 2 * (aPos.Z - controlPointRect3.Z);
               
                //(1/2)*(A^2-B^2) =(r-r2D)*(C-C())
                fi[8 * i + 5] = 0.5 * (Vector3d.Multiply(controlPointRect2D - apices2D[vid], controlPointRect2D - apices2D[vid]) - Vector3d.Multiply(controlPointRect - aPos, controlPointRect - aPos)) - (roundingPoint - controlPointRect).Length * (Vector3d.Multiply(apices2D[vid] - controlPointRect2D3, preIncomingEdge2D) - Vector3d.Multiply(aPos - controlPointRect3, preIncomingEdge));
             
                // Rows 8i+5 and 8i+6 combine half the gap between developed and 3D squared
                // distances to the first or last sample with the projection gap of row 8i+1,
                // scaled by that sample's distance to its corner point. Their gradients are −(apex
                // − sample) plus that distance times the edge direction.
                jac[8 * i + 5, 0] = -aPos.X + controlPointRect.X + (roundingPoint - controlPointRect).Length * preIncomingEdge.X;
                jac[8 * i + 5, 1] = -aPos.Y + controlPointRect.Y + (roundingPoint - controlPointRect).Length * preIncomingEdge.Y;
                jac[8 * i + 5, 2] = -aPos.Z + controlPointRect.Z + (roundingPoint - controlPointRect).Length * preIncomingEdge.Z;
               
                //(1/2)*(A^2-B^2) =(r2-r2D2)*(C-C())
                fi[8 * i + 6] = 0.5 * (Vector3d.Multiply(controlPointRect2D2 - apices2D[vid], controlPointRect2D2 - apices2D[vid]) - Vector3d.Multiply(controlPointRect2 - aPos, controlPointRect2 - aPos)) - (roundingPoint2 - controlPointRect2).Length * (Vector3d.Multiply(apices2D[vid] - controlPointRect2D3, preIncomingEdge2D) - Vector3d.Multiply(aPos - controlPointRect3, preIncomingEdge));
                
                jac[8 * i + 6, 0] = -aPos.X + controlPointRect2.X + (roundingPoint2 - controlPointRect2).Length * preIncomingEdge.X;
                jac[8 * i + 6, 1] = -aPos.Y + controlPointRect2.Y + (roundingPoint2 - controlPointRect2).Length * preIncomingEdge.Y;
                jac[8 * i + 6, 2] = -aPos.Z + controlPointRect2.Z + (roundingPoint2 - controlPointRect2).Length * preIncomingEdge.Z;
                

                // vn1 is the halfedge's face normal. vn2 is the normal of the plane through both
                // corner points that contains the edge direction.
                Vector3d vn1 = faceNormals[ptMesh.Halfedges[currentHalfedge].AdjacentFace];
                Vector3d vn2 = Vector3d.CrossProduct(roundingPoint - roundingPoint2, preIncomingEdge);
                vn2.Unitize();

                // Both normals are flipped to agree with the vertex normal, so the plane rows
                // below have a consistent side.
                if (Vector3d.Multiply(vn2, vertexNormals[currentVid]) < 0)
                    vn2 = -vn2;
                if (Vector3d.Multiply(vn1, vertexNormals[currentVid]) < 0)
                    vn1 = -vn1;

                // Rows 8i+7 and 8i+8 keep the apex on or behind each plane through this corner
                // point, on the side opposite to the vertex normal.
                fi[8 * i + 7] = Vector3d.Multiply((Vector3d)aPos, vn1) - Vector3d.Multiply(vn1, (Vector3d)roundingPoint);
                jac[8 * i + 7, 0] = vn1.X;
                jac[8 * i + 7, 1] = vn1.Y;
                jac[8 * i + 7, 2] = vn1.Z;

                fi[8 * i + 8] = Vector3d.Multiply((Vector3d)aPos, vn2) - Vector3d.Multiply(vn2, (Vector3d)roundingPoint);
                jac[8 * i + 8, 0] = vn2.X;
                jac[8 * i + 8, 1] = vn2.Y;
                jac[8 * i + 8, 2] = vn2.Z;
            }
        }

        private void computeApexOpen2(int vid)
        {
            // Used when the development does not close. It moves apices3D[vid] to the point
            // nearest its current position that satisfies the inequalities of nlcfuncOpen2_jac.
            // apices2D[vid] and all developed arrays must already be filled, since the rows
            // compare against them.
            currentVid = vid;
            Point3d apex3d = apices3D[vid];


            // A boundary vertex only prints a message; the solve still runs.
            if (ptMesh.Vertices.IsBoundary(vid))
                RhinoApp.WriteLine("no boundary accepted in nlc");

            int[] halfedges = ptMesh.Vertices.GetIncomingHalfedges(vid);
            int offset = halfedges.Length;
            for (int i = 1; i < offset; i++)
            {
                halfedges[i] = ptMesh.Halfedges[ptMesh.Halfedges.GetPairHalfedge(halfedges[i - 1])].PrevHalfedge;
            }

            // Starts from the current apex, so the objective starts at 0.
            double[] X = new double[3];

            X[0] = apex3d.X;
            X[1] = apex3d.Y;
            X[2] = apex3d.Z;

            // A tighter tolerance (1e-12) and a larger penalty (10000) than the sizing solve.
            double epsx = 0.000000000001;
            int maxits = 0;

            alglib.minnlccreate(3, X, out alglib.minnlcstate state);
            alglib.minnlcsetcond(state, epsx, maxits);


            double rho = 10000;
            int outerits = 5;
            alglib.minnlcsetalgoaul(state, rho, outerits);
            // No equality rows; 8 inequality rows per incoming halfedge.
            alglib.minnlcsetnlc(state, 0, 8 * offset);
            alglib.minnlcoptguardsmoothness(state);
            alglib.minnlcoptguardgradient(state, 0.00001);
            alglib.minnlcoptimize(state, nlcfuncOpen2_jac, null, null);
            alglib.minnlcresults(state, out double[] x, out alglib.minnlcreport rep);
            if (verbosity>2) RhinoApp.WriteLine("{0}", alglib.ap.format(x, 4));

        
            alglib.optguardreport ogrep = default(alglib.optguardreport);
            // OptGuard results are fetched and printed only at verbosity above 2.
            if (verbosity>2)
            {
                alglib.minnlcoptguardresults(state, ref ogrep);
                RhinoApp.WriteLine("bad grad {0}", ogrep.badgradsuspected);
                if (ogrep.badgradsuspected)
                {
                    RhinoApp.WriteLine("bad grad {0}", ogrep.badgradfidx);
                    RhinoApp.WriteLine("bad grad {0}", ogrep.badgradvidx);
                    RhinoApp.WriteLine("bad grad num{0}", ogrep.badgradnum[ogrep.badgradfidx, ogrep.badgradvidx]);
                    RhinoApp.WriteLine("bad grad user{0}", ogrep.badgraduser[ogrep.badgradfidx, ogrep.badgradvidx]);
                }

                RhinoApp.WriteLine("{0}", ogrep.badgradsuspected);
                RhinoApp.WriteLine("{0}", ogrep.nonc0suspected);
                RhinoApp.WriteLine("{0}", ogrep.nonc1suspected);

                RhinoApp.WriteLine();
            }

            
            Point3d apex = new Point3d(x[0], x[1], x[2]);
            // Overwrites the apex in place; computeCreaseCurves reads it immediately after.
            apices3D[vid] = apex;
        }


        /// <summary>
        /// constraint functions and jacobian for the apex of an open vertex rounding with a fixed developed apex
        /// </summary>
        public void nlcfuncOpen_jac(double[] x, double[] fi, double[,] jac, object obj)
        {
            // Variables are the apex at 0..2, then three parameters per halfedge at
            // 3(i+1)..3(i+1)+2. Rows 1..3·offset are equalities. After them come 8·offset
            // inequalities: six bounds per halfedge, then offset rows for vn1 and offset rows for
            // vn2. The developed apex stays fixed.
            int vid = currentVid;
            if (ptMesh.Vertices.IsBoundary(vid))
                RhinoApp.WriteLine("no boundary accepted in nlc");

            int[] halfedges = ptMesh.Vertices.GetIncomingHalfedges(vid);
            int offset = halfedges.Length;
            for (int i = 1; i < offset; i++)
            {
                halfedges[i] = ptMesh.Halfedges[ptMesh.Halfedges.GetPairHalfedge(halfedges[i - 1])].PrevHalfedge;
            }

            Point3d aPos = new Point3d(x[0], x[1], x[2]);
            Point3d aPosStart = apices3D[vid];
            Point3d aPos2D = apices2D[vid];

            double lambda = 1;

            fi[0] = lambda * Vector3d.Multiply(aPos - aPosStart, aPos - aPosStart);
            jac[0, 0] = lambda * 2 * (aPos.X - aPosStart.X);
            jac[0, 1] = lambda * 2 * (aPos.Y - aPosStart.Y);
            jac[0, 2] = lambda * 2 * (aPos.Z - aPosStart.Z);

            for (int i = 0; i < offset; i++)
            {
                int currentHalfedge = halfedges[i];

                Point3d controlPointRect = controlPointsCylinders[currentHalfedge, 0];
                Point3d controlPointRect2 = controlPointsCylinders[currentHalfedge, nsamplepoints - 1];
                Point3d controlPointRect3 = controlPointsCylinders[currentHalfedge, nsamplepoints / 2];

                Point3d controlPointRect2D = controlPointsCylinders2D[currentHalfedge, 0];
                Point3d controlPointRect2D2 = controlPointsCylinders2D[currentHalfedge, nsamplepoints - 1];
                Point3d controlPointRect2D3 = controlPointsCylinders2D[currentHalfedge, nsamplepoints / 2];

                int pairHid = ptMesh.Halfedges.GetPairHalfedge(currentHalfedge);
                int prevPairHid = ptMesh.Halfedges[pairHid].PrevHalfedge;

                Point3d roundingPoint = quaterRoundedPlanes[currentHalfedge, 1];
                Point3d roundingPoint2 = quaterRoundedPlanes[prevPairHid, 1];

                Vector3d preIncomingEdge = halfEdgeDirections3D[currentHalfedge];

                Point3d roundingPoint2D = quaterRoundedPlanesDev[currentHalfedge, 1];
                Point3d roundingPoint22D = quaterRoundedPlanesDev[prevPairHid, 1];

                // For the last halfedge, the developed second point is lastDevelopedPoints[vid],
                // where the unrolled chain ends, instead of the first quarter's corner.
                if (i == offset - 1)
                    roundingPoint22D = lastDevelopedPoints[vid];

                Vector3d preIncomingEdge2D = halfEdgeDirections2D[currentHalfedge];

                // Parameter block for halfedge i; block 0 is the apex.
                int varId = 3 * (i + 1);

                // Equality: the point at parameter t on the segment from the first sample to the
                // corner must be as far from the 3D apex as its developed counterpart is from the
                // 2D apex. The derivative in t collects the segment direction from both sides.
                Vector3d dist1 = controlPointRect + x[varId] * (roundingPoint - controlPointRect) - aPos;
                Vector3d dist1Dev = controlPointRect2D + x[varId] * (roundingPoint2D - controlPointRect2D) - aPos2D;
                fi[3 * i + 1] = Vector3d.Multiply(dist1, dist1) - Vector3d.Multiply(dist1Dev, dist1Dev);
                jac[3 * i + 1, 0] = -2 * dist1.X;
                jac[3 * i + 1, 1] = -2 * dist1.Y;
                jac[3 * i + 1, 2] = -2 * dist1.Z;
                jac[3 * i + 1, varId] = 2 * Vector3d.Multiply(dist1, roundingPoint - controlPointRect) - 2 * Vector3d.Multiply(dist1Dev, roundingPoint2D - controlPointRect2D);

                // Same equality for the segment from the last sample to the next halfedge's
                // corner.
                Vector3d dist2 = controlPointRect2 + x[varId + 1] * (roundingPoint2 - controlPointRect2) - aPos;
                Vector3d dist2Dev = controlPointRect2D2 + x[varId + 1] * (roundingPoint22D - controlPointRect2D2) - aPos2D;
                fi[3 * i + 2] = Vector3d.Multiply(dist2, dist2) - Vector3d.Multiply(dist2Dev, dist2Dev);
                jac[3 * i + 2, 0] = -2 * dist2.X;
                jac[3 * i + 2, 1] = -2 * dist2.Y;
                jac[3 * i + 2, 2] = -2 * dist2.Z;
                jac[3 * i + 2, varId + 1] = 2 * Vector3d.Multiply(dist2, roundingPoint2 - controlPointRect2) - 2 * Vector3d.Multiply(dist2Dev, roundingPoint22D - controlPointRect2D2);

                // Same equality along the edge direction from the middle sample, where the third
                // parameter is a length rather than a fraction.
                Vector3d dist3 = controlPointRect3 + x[varId + 2] * preIncomingEdge - aPos;
                Vector3d dist3Dev = controlPointRect2D3 + x[varId + 2] * preIncomingEdge2D - aPos2D;
                fi[3 * i + 3] = Vector3d.Multiply(dist3, dist3) - Vector3d.Multiply(dist3Dev, dist3Dev);
                jac[3 * i + 3, 0] = -2 * dist3.X;
                jac[3 * i + 3, 1] = -2 * dist3.Y;
                jac[3 * i + 3, 2] = -2 * dist3.Z;
                jac[3 * i + 3, varId + 2] = 2 * Vector3d.Multiply(dist3, preIncomingEdge) - 2 * Vector3d.Multiply(dist3Dev, preIncomingEdge2D);

                // The first two parameters stay within [0, 1] on their segments.
                fi[3 * offset + 6 * i + 1] = x[varId] - 1;
                jac[3 * offset + 6 * i + 1, varId] = 1;

                fi[3 * offset + 6 * i + 2] = -x[varId];
                jac[3 * offset + 6 * i + 2, varId] = -1;

                fi[3 * offset + 6 * i + 3] = x[varId + 1] - 1;
                jac[3 * offset + 6 * i + 3, varId + 1] = 1;

                fi[3 * offset + 6 * i + 4] = -x[varId + 1];
                jac[3 * offset + 6 * i + 4, varId + 1] = -1;

                // The edge parameter is at least 0.1 and at most the developed apex's offset from
                // the middle sample along the 2D edge direction.
                fi[3 * offset + 6 * i + 5] = -x[varId + 2] + 0.1;
                jac[3 * offset + 6 * i + 5, varId + 2] = -1;

                fi[3 * offset + 6 * i + 6] = x[varId + 2] - Vector3d.Multiply(preIncomingEdge2D, aPos2D - controlPointRect2D3);
                jac[3 * offset + 6 * i + 6, varId + 2] = 1;

                // Plane-side rows as in nlcfuncOpen2_jac, numbered after the six bounds.
                Vector3d vn1 = faceNormals[ptMesh.Halfedges[currentHalfedge].AdjacentFace];
                Vector3d vn2 = Vector3d.CrossProduct(roundingPoint - roundingPoint2, preIncomingEdge);
                vn2.Unitize();
                if (Vector3d.Multiply(vn2, vertexNormals[currentVid]) < 0)
                    vn2 = -vn2;
                if (Vector3d.Multiply(vn1, vertexNormals[currentVid]) < 0)
                    vn1 = -vn1;

                fi[9 * offset + i + 1] = Vector3d.Multiply((Vector3d)aPos, vn1) - Vector3d.Multiply(vn1, (Vector3d)roundingPoint);
                jac[9 * offset + i + 1, 0] = vn1.X;
                jac[9 * offset + i + 1, 1] = vn1.Y;
                jac[9 * offset + i + 1, 2] = vn1.Z;

                fi[10 * offset + i + 1] = Vector3d.Multiply((Vector3d)aPos, vn2) - Vector3d.Multiply(vn2, (Vector3d)roundingPoint);
                jac[10 * offset + i + 1, 0] = vn2.X;
                jac[10 * offset + i + 1, 1] = vn2.Y;
                jac[10 * offset + i + 1, 2] = vn2.Z;
            }
        }


        private void computeApexOpen(int vid)
        {
            // Solves nlcfuncOpen_jac for a vertex whose development does not close: the 2D apex
            // stays fixed, the 3D apex and the segment parameters move, and the apex is written
            // back to apices3D[vid].
            currentVid = vid;

            Point3d apex2d = apices2D[vid];
            Point3d apex3d = apices3D[vid];


            if (ptMesh.Vertices.IsBoundary(vid))
                RhinoApp.WriteLine("no boundary accepted in nlc");

            int[] halfedges = ptMesh.Vertices.GetIncomingHalfedges(vid);
            int offset = halfedges.Length;
            for (int i = 1; i < offset; i++)
            {
                halfedges[i] = ptMesh.Halfedges[ptMesh.Halfedges.GetPairHalfedge(halfedges[i - 1])].PrevHalfedge;
            }

            // The apex plus three parameters per incoming halfedge.
            double[] X = new double[3 * (offset + 1)];

            X[0] = apex3d.X;
            X[1] = apex3d.Y;
            X[2] = apex3d.Z;

            for (int i = 0; i < offset; i++)
            {
                int currentHalfedge = halfedges[i];

                Point3d controlPointRect = controlPointsCylinders[currentHalfedge, 0];
                Point3d controlPointRect2 = controlPointsCylinders[currentHalfedge, nsamplepoints - 1];
                Point3d controlPointRect3 = controlPointsCylinders[currentHalfedge, nsamplepoints / 2];

                Point3d controlPointRect2D = controlPointsCylinders2D[currentHalfedge, 0];
                Point3d controlPointRect2D2 = controlPointsCylinders2D[currentHalfedge, nsamplepoints - 1];
                Point3d controlPointRect2D3 = controlPointsCylinders2D[currentHalfedge, nsamplepoints / 2];

                int pairHid = ptMesh.Halfedges.GetPairHalfedge(currentHalfedge);
                int pairHid2 = ptMesh.Halfedges.GetPairHalfedge(pairHid);

                Point3d roundingPoint = quaterRoundedPlanes[currentHalfedge, 1];
                Point3d roundingPoint2 = quaterRoundedPlanes[pairHid2, 1];

                Vector3d preIncomingEdge = halfEdgeDirections3D[currentHalfedge];

                Point3d roundingPoint2D = quaterRoundedPlanesDev[currentHalfedge, 1];
                Point3d roundingPoint22D = quaterRoundedPlanesDev[pairHid2, 1];

                Vector3d preIncomingEdge2D = halfEdgeDirections2D[currentHalfedge];


                // Start values for t solve |c + t(r − c) − A|² = |c′ + t(r′ − c′) − A′|² with the
                // t² terms dropped: t = ½(|c′ − A′|² − |c − A|²)/((r − c)·(c − A) − (r′ − c′)·(c′
                // − A′)). A zero denominator gives a start value that is not finite.
                X[3 * (i + 1)] = 1.0 / 2 * (Vector3d.Multiply(controlPointRect2D - apex2d, controlPointRect2D - apex2d) - Vector3d.Multiply(controlPointRect - apex3d, controlPointRect - apex3d)) / (Vector3d.Multiply(roundingPoint - controlPointRect, controlPointRect - apex3d) - Vector3d.Multiply(roundingPoint2D - controlPointRect2D, controlPointRect2D - apex2d));
                X[3 * (i + 1) + 1] = 1.0 / 2 * (Vector3d.Multiply(controlPointRect2D2 - apex2d, controlPointRect2D2 - apex2d) - Vector3d.Multiply(controlPointRect2 - apex3d, controlPointRect2 - apex3d)) / (Vector3d.Multiply(roundingPoint2 - controlPointRect2, controlPointRect2 - apex3d) - Vector3d.Multiply(roundingPoint22D - controlPointRect2D2, controlPointRect2D2 - apex2d));
                X[3 * (i + 1) + 2] = 1.0 / 2 * (Vector3d.Multiply(controlPointRect2D3 - apex2d, controlPointRect2D3 - apex2d) - Vector3d.Multiply(controlPointRect3 - apex3d, controlPointRect3 - apex3d)) / (Vector3d.Multiply(preIncomingEdge, controlPointRect3 - apex3d) - Vector3d.Multiply(preIncomingEdge2D, controlPointRect2D3 - apex2d));
            }


            double epsx = 0.000000000001;
            int maxits = 0;

            alglib.minnlccreate(3 * (offset + 1), X, out alglib.minnlcstate state);
            alglib.minnlcsetcond(state, epsx, maxits);


            double rho = 10000;
            int outerits = 5;
            alglib.minnlcsetalgoaul(state, rho, outerits);
            // 3·offset equality rows and 8·offset inequality rows, as laid out in nlcfuncOpen_jac.
            alglib.minnlcsetnlc(state, 3 * offset, 8 * offset);
            alglib.minnlcoptguardsmoothness(state);
            alglib.minnlcoptguardgradient(state, 0.00001);
            alglib.minnlcoptimize(state, nlcfuncOpen_jac, null, null);
            alglib.minnlcresults(state, out double[] x, out alglib.minnlcreport rep);
            if (verbosity>2) RhinoApp.WriteLine("{0}", alglib.ap.format(x, 4));


            alglib.optguardreport ogrep = default(alglib.optguardreport);
            if (verbosity>2)
            {
                alglib.minnlcoptguardresults(state, ref ogrep);
                RhinoApp.WriteLine("bad grad {0}", ogrep.badgradsuspected);
                if (ogrep.badgradsuspected)
                {
                    RhinoApp.WriteLine("bad grad {0}", ogrep.badgradfidx);
                    RhinoApp.WriteLine("bad grad {0}", ogrep.badgradvidx);
                    RhinoApp.WriteLine("bad grad num{0}", ogrep.badgradnum[ogrep.badgradfidx, ogrep.badgradvidx]);
                    RhinoApp.WriteLine("bad grad user{0}", ogrep.badgraduser[ogrep.badgradfidx, ogrep.badgradvidx]);
                }

                RhinoApp.WriteLine("{0}", ogrep.badgradsuspected);
                RhinoApp.WriteLine("{0}", ogrep.nonc0suspected);
                RhinoApp.WriteLine("{0}", ogrep.nonc1suspected);

                RhinoApp.WriteLine();
            }

            
            Point3d apex = new Point3d(x[0], x[1], x[2]);
            apices3D[vid] = apex;
        }


        /// <summary>
        /// lex3jac
        /// </summary>
        public void nlcfunc_jac(double[] x, double[] fi, double[,] jac, object obj)
        {
            // Callback for computeApexClosed. It works like nlcfuncOpen_jac, but the developed
            // apex is a variable too: x and y at 3(offset+1) and the index after it, with z fixed
            // at 0.
            int vid = currentVid;
            if (ptMesh.Vertices.IsBoundary(vid))
                RhinoApp.WriteLine("no boundary accepted in nlc");

            int[] halfedges = ptMesh.Vertices.GetIncomingHalfedges(vid);
            int offset = halfedges.Length;

     

            for (int i = 1; i < offset; i++)
            {
                halfedges[i] = ptMesh.Halfedges[ptMesh.Halfedges.GetPairHalfedge(halfedges[i - 1])].PrevHalfedge;
            }

            Point3d p1 = new Point3d(x[0], x[1], x[2]);
            Point3d p2 = apices3D[vid];

            Point3d p3 = new Point3d(x[3 * (offset + 1)], x[3 * (offset + 1) + 1],0);
            Point3d p4 = apices2D[vid];

            // The 2D apex's move is weighted by 1e-8, so moving it costs far less than moving the
            // 3D apex.
            double gamma = 1e-8;
            fi[0] = Vector3d.Multiply(p1 - p2, p1 - p2) + gamma * Vector3d.Multiply(p3 - p4, p3 - p4);
            jac[0, 0] = 2 * (p1.X - p2.X);
            jac[0, 1] = 2 * (p1.Y - p2.Y);
            jac[0, 2] = 2 * (p1.Z - p2.Z);
            jac[0, 3 * (offset + 1)] = 2 * gamma * (p3.X - p4.X);
            jac[0, 3 * (offset + 1) + 1] = 2 * gamma * (p3.Y - p4.Y);

            for (int i = 0; i < offset; i++)
            {
                int currentHalfedge = halfedges[i];

                Point3d controlPointRect = controlPointsCylinders[currentHalfedge, 0];
                Point3d controlPointRect2 = controlPointsCylinders[currentHalfedge, nsamplepoints - 1];
                Point3d controlPointRect3 = controlPointsCylinders[currentHalfedge, nsamplepoints / 2];

                Point3d controlPointRect2D = controlPointsCylinders2D[currentHalfedge, 0];
                Point3d controlPointRect2D2 = controlPointsCylinders2D[currentHalfedge, nsamplepoints - 1];
                Point3d controlPointRect2D3 = controlPointsCylinders2D[currentHalfedge, nsamplepoints / 2];

                int pairHid = ptMesh.Halfedges.GetPairHalfedge(currentHalfedge);
                int prevPairHid = ptMesh.Halfedges[pairHid].PrevHalfedge;

                Point3d roundingPoint = quaterRoundedPlanes[currentHalfedge, 1];
                Point3d roundingPoint2 = quaterRoundedPlanes[prevPairHid, 1];

                Vector3d preIncomingEdge = halfEdgeDirections3D[currentHalfedge];

                Point3d roundingPoint2D = quaterRoundedPlanesDev[currentHalfedge, 1];
                Point3d roundingPoint22D = quaterRoundedPlanesDev[prevPairHid, 1];

                Vector3d preIncomingEdge2D = halfEdgeDirections2D[currentHalfedge];



                // Same three distance equalities as nlcfuncOpen_jac, written out with p1 as the 3D
                // apex and p3 as the 2D apex.
                fi[3 * i + 1] = Vector3d.Multiply(controlPointRect + x[3 * (i + 1)] * (roundingPoint - controlPointRect) - p1, controlPointRect + x[3 * (i + 1)] * (roundingPoint - controlPointRect) - p1) - Vector3d.Multiply(controlPointRect2D + x[3 * (i + 1)] * (roundingPoint2D - controlPointRect2D) - p3, controlPointRect2D + x[3 * (i + 1)] * (roundingPoint2D - controlPointRect2D) - p3);
                jac[3 * i + 1, 0] = -2 * (controlPointRect.X + x[3 * (i + 1)] * (roundingPoint.X - controlPointRect.X) - p1.X);
                jac[3 * i + 1, 1] = -2 * (controlPointRect.Y + x[3 * (i + 1)] * (roundingPoint.Y - controlPointRect.Y) - p1.Y);
                jac[3 * i + 1, 2] = -2 * (controlPointRect.Z + x[3 * (i + 1)] * (roundingPoint.Z - controlPointRect.Z) - p1.Z);
                // Each equality also depends on the 2D apex, so its x and y derivatives appear
                // with the opposite sign of the 3D ones.
                jac[3 * i + 1, 3 * (offset + 1)] = 2 * (controlPointRect2D.X + x[3 * (i + 1)] * (roundingPoint2D.X - controlPointRect2D.X) - p3.X);
                jac[3 * i + 1, 3 * (offset + 1) + 1] = 2 * (controlPointRect2D.Y + x[3 * (i + 1)] * (roundingPoint2D.Y - controlPointRect2D.Y) - p3.Y);
                jac[3 * i + 1, 3 * (i + 1)] = 2 * Vector3d.Multiply(controlPointRect + x[3 * (i + 1)] * (roundingPoint - controlPointRect) - p1, roundingPoint - controlPointRect) - 2 * Vector3d.Multiply(controlPointRect2D + x[3 * (i + 1)] * (roundingPoint2D - controlPointRect2D) - p3, roundingPoint2D - controlPointRect2D);



                fi[3 * i + 2] = Vector3d.Multiply(controlPointRect2 + x[3 * (i + 1) + 1] * (roundingPoint2 - controlPointRect2) - p1, controlPointRect2 + x[3 * (i + 1) + 1] * (roundingPoint2 - controlPointRect2) - p1) - Vector3d.Multiply(controlPointRect2D2 + x[3 * (i + 1) + 1] * (roundingPoint22D - controlPointRect2D2) - p3, controlPointRect2D2 + x[3 * (i + 1) + 1] * (roundingPoint22D - controlPointRect2D2) - p3);
                jac[3 * i + 2, 0] = -2 * (controlPointRect2.X + x[3 * (i + 1) + 1] * (roundingPoint2.X - controlPointRect2.X) - p1.X);
                jac[3 * i + 2, 1] = -2 * (controlPointRect2.Y + x[3 * (i + 1) + 1] * (roundingPoint2.Y - controlPointRect2.Y) - p1.Y);
                jac[3 * i + 2, 2] = -2 * (controlPointRect2.Z + x[3 * (i + 1) + 1] * (roundingPoint2.Z - controlPointRect2.Z) - p1.Z);
                jac[3 * i + 2, 3 * (offset + 1)] = 2 * (controlPointRect2D2.X + x[3 * (i + 1) + 1] * (roundingPoint22D.X - controlPointRect2D2.X) - p3.X);
                jac[3 * i + 2, 3 * (offset + 1) + 1] = 2 * (controlPointRect2D2.Y + x[3 * (i + 1) + 1] * (roundingPoint22D.Y - controlPointRect2D2.Y) - p3.Y);
                jac[3 * i + 2, 3 * (i + 1) + 1] = 2 * Vector3d.Multiply(controlPointRect2 + x[3 * (i + 1) + 1] * (roundingPoint2 - controlPointRect2) - p1, roundingPoint2 - controlPointRect2) - 2 * Vector3d.Multiply(controlPointRect2D2 + x[3 * (i + 1) + 1] * (roundingPoint22D - controlPointRect2D2) - p3, roundingPoint22D - controlPointRect2D2);

                fi[3 * i + 3] = Vector3d.Multiply(controlPointRect3 + x[3 * (i + 1) + 2] * preIncomingEdge - p1, controlPointRect3 + x[3 * (i + 1) + 2] * preIncomingEdge - p1) - Vector3d.Multiply(controlPointRect2D3 + x[3 * (i + 1) + 2] * preIncomingEdge2D - p3, controlPointRect2D3 + x[3 * (i + 1) + 2] * preIncomingEdge2D - p3);
                jac[3 * i + 3, 0] = -2 * (controlPointRect3.X + x[3 * (i + 1) + 2] * preIncomingEdge.X - p1.X);
                jac[3 * i + 3, 1] = -2 * (controlPointRect3.Y + x[3 * (i + 1) + 2] * preIncomingEdge.Y - p1.Y);
                jac[3 * i + 3, 2] = -2 * (controlPointRect3.Z + x[3 * (i + 1) + 2] * preIncomingEdge.Z - p1.Z);
                jac[3 * i + 3, 3 * (offset + 1)] = 2 * (controlPointRect2D3.X + x[3 * (i + 1) + 2] * preIncomingEdge2D.X - p3.X);
                jac[3 * i + 3, 3 * (offset + 1) + 1] = 2 * (controlPointRect2D3.Y + x[3 * (i + 1) + 2] * preIncomingEdge2D.Y - p3.Y);
                jac[3 * i + 3, 3 * (i + 1) + 2] = 2 * Vector3d.Multiply(controlPointRect3 + x[3 * (i + 1) + 2] * preIncomingEdge - p1, preIncomingEdge) - 2 * Vector3d.Multiply(controlPointRect2D3 + x[3 * (i + 1) + 2] * preIncomingEdge2D - p3, preIncomingEdge2D);

                fi[3 * offset + 6 * i + 1] = x[3 * (i + 1)] - 1;
                jac[3 * offset + 6 * i + 1, 3 * (i + 1)] = 1;


                fi[3 * offset + 6 * i + 2] = -x[3 * (i + 1)];
                jac[3 * offset + 6 * i + 2, 3 * (i + 1)] = -1;


                fi[3 * offset + 6 * i + 3] = x[3 * (i + 1) + 1] - 1;
                jac[3 * offset + 6 * i + 3, 3 * (i + 1) + 1] = 1;


                fi[3 * offset + 6 * i + 4] = -x[3 * (i + 1) + 1];
                jac[3 * offset + 6 * i + 4, 3 * (i + 1) + 1] = -1;

                fi[3 * offset + 6 * i + 5] = -x[3 * (i + 1) + 2] + 0.1;
                jac[3 * offset + 6 * i + 5, 3 * (i + 1) + 2] = -1;


                // The upper bound on the edge parameter uses the variable 2D apex, so it also has
                // derivatives in p3.
                fi[3 * offset + 6 * i + 6] = x[3 * (i + 1) + 2] - Vector3d.Multiply(preIncomingEdge2D, p3 - controlPointRect2D3);
                jac[3 * offset + 6 * i + 6, 3 * (offset + 1)] = -preIncomingEdge2D.X;
                jac[3 * offset + 6 * i + 6, 3 * (offset + 1) + 1] = -preIncomingEdge2D.Y;
                jac[3 * offset + 6 * i + 6, 3 * (i + 1) + 2] = 1;


                // Plane-side rows depend only on the 3D apex.
                Vector3d vn1 = faceNormals[ptMesh.Halfedges[currentHalfedge].AdjacentFace];
                Vector3d vn2 = Vector3d.CrossProduct(roundingPoint - roundingPoint2, preIncomingEdge);
                vn2.Unitize();
                if (Vector3d.Multiply(vn2, vertexNormals[currentVid]) < 0)
                    vn2 = -vn2;
                if (Vector3d.Multiply(vn1, vertexNormals[currentVid]) < 0)
                    vn1 = -vn1;


                fi[9 * offset + i + 1] = Vector3d.Multiply((Vector3d)p1, vn1) - Vector3d.Multiply(vn1, (Vector3d)roundingPoint);
                jac[9 * offset + i + 1, 0] = vn1.X;
                jac[9 * offset + i + 1, 1] = vn1.Y;
                jac[9 * offset + i + 1, 2] = vn1.Z;


                fi[10 * offset + i + 1] = Vector3d.Multiply((Vector3d)p1, vn2) - Vector3d.Multiply(vn2, (Vector3d)roundingPoint);
                jac[10 * offset + i + 1, 0] = vn2.X;
                jac[10 * offset + i + 1, 1] = vn2.Y;
                jac[10 * offset + i + 1, 2] = vn2.Z;
            }
        }

        /// <summary>
        /// Samples per arc; SetMesh sets it to 40 before allocating any array.
        /// </summary>
        private int nsamplepoints;
        private void computeApexClosed(int vid)
        {
            // Used when the development closes. Both apices start from their stored values and the
            // parameters from the linearized distance match. The solved 3D and 2D apices are
            // written back.
            currentVid = vid;
            Point3d apex2d = apices2D[vid];

            if (ptMesh.Vertices.IsBoundary(vid))
                RhinoApp.WriteLine("no boundary accepted in nlc");

            int[] halfedges = ptMesh.Vertices.GetIncomingHalfedges(vid);
            int offset = halfedges.Length;
            for (int i = 1; i < offset; i++)
            {
                halfedges[i] = ptMesh.Halfedges[ptMesh.Halfedges.GetPairHalfedge(halfedges[i - 1])].PrevHalfedge;
            }
            Point3d apex = apices3D[vid];
            // The apex, three parameters per halfedge, then the 2D apex's x and y.
            double[] X = new double[3 * (offset + 1) + 2];

            X[0] = apex.X;
            X[1] = apex.Y;
            X[2] = apex.Z;

            X[3 * (offset + 1)] = apex2d.X;
            X[3 * (offset + 1) + 1] = apex2d.Y;

            
            for (int i = 0; i < offset; i++)
            {
                int currentHalfedge = halfedges[i];

                Point3d controlPointRect = controlPointsCylinders[currentHalfedge, 0];
                Point3d controlPointRect2 = controlPointsCylinders[currentHalfedge, nsamplepoints - 1];
                Point3d controlPointRect3 = controlPointsCylinders[currentHalfedge, nsamplepoints / 2];

                Point3d controlPointRect2D = controlPointsCylinders2D[currentHalfedge, 0];
                Point3d controlPointRect2D2 = controlPointsCylinders2D[currentHalfedge, nsamplepoints - 1];
                Point3d controlPointRect2D3 = controlPointsCylinders2D[currentHalfedge, nsamplepoints / 2];

                int pairHid = ptMesh.Halfedges.GetPairHalfedge(currentHalfedge);
                int pairHid2 = ptMesh.Halfedges.GetPairHalfedge(pairHid);

                Point3d roundingPoint = quaterRoundedPlanes[currentHalfedge, 1];
                Point3d roundingPoint2 = quaterRoundedPlanes[pairHid2, 1];

                Vector3d preIncomingEdge = halfEdgeDirections3D[currentHalfedge];

                Point3d roundingPoint2D = quaterRoundedPlanesDev[currentHalfedge, 1];
                Point3d roundingPoint22D = quaterRoundedPlanesDev[pairHid2, 1];

                Vector3d preIncomingEdge2D = halfEdgeDirections2D[currentHalfedge];

                // Same linearized start values as computeApexOpen.
                X[3 * (i + 1)] = 1.0 / 2 * (Vector3d.Multiply(controlPointRect2D - apex2d, controlPointRect2D - apex2d) - Vector3d.Multiply(controlPointRect - apex, controlPointRect - apex)) / (Vector3d.Multiply(roundingPoint - controlPointRect, controlPointRect - apex) - Vector3d.Multiply(roundingPoint2D - controlPointRect2D, controlPointRect2D - apex2d));
                X[3 * (i + 1) + 1] = 1.0 / 2 * (Vector3d.Multiply(controlPointRect2D2 - apex2d, controlPointRect2D2 - apex2d) - Vector3d.Multiply(controlPointRect2 - apex, controlPointRect2 - apex)) / (Vector3d.Multiply(roundingPoint2 - controlPointRect2, controlPointRect2 - apex) - Vector3d.Multiply(roundingPoint22D - controlPointRect2D2, controlPointRect2D2 - apex2d));
                X[3 * (i + 1) + 2] = 1.0 / 2 * (Vector3d.Multiply(controlPointRect2D3 - apex2d, controlPointRect2D3 - apex2d) - Vector3d.Multiply(controlPointRect3 - apex, controlPointRect3 - apex)) / (Vector3d.Multiply(preIncomingEdge, controlPointRect3 - apex) - Vector3d.Multiply(preIncomingEdge2D, controlPointRect2D3 - apex2d));
            }


            // Same tolerance and penalty as the sizing solve: 1e-9 and 1000.
            double epsx = 0.000000001;
            int maxits = 0;

            alglib.minnlccreate(3 * (offset + 1) + 2, X, out alglib.minnlcstate state);
            alglib.minnlcsetcond(state, epsx, maxits);


            double rho = 1000;
            int outerits = 5;
            alglib.minnlcsetalgoaul(state, rho, outerits);
            alglib.minnlcsetnlc(state, 3 * offset, 8 * offset);
            alglib.minnlcoptguardsmoothness(state);
            alglib.minnlcoptguardgradient(state, 0.00001);
            alglib.minnlcoptimize(state, nlcfunc_jac, null, null);
            alglib.minnlcresults(state, out double[] x, out alglib.minnlcreport rep);
            if (verbosity>2)  RhinoApp.WriteLine("{0}", alglib.ap.format(x, 2));
            alglib.optguardreport ogrep = default(alglib.optguardreport);
            if (verbosity>2)
            {
                alglib.minnlcoptguardresults(state, ref ogrep);
                RhinoApp.WriteLine("bad grad {0}", ogrep.badgradsuspected);
                if (ogrep.badgradsuspected)
                {
                    RhinoApp.WriteLine("bad grad {0}", ogrep.badgradfidx);
                    RhinoApp.WriteLine("bad grad {0}", ogrep.badgradvidx);
                    RhinoApp.WriteLine("bad grad num{0}", ogrep.badgradnum[ogrep.badgradfidx, ogrep.badgradvidx]);
                    RhinoApp.WriteLine("bad grad user{0}", ogrep.badgraduser[ogrep.badgradfidx, ogrep.badgradvidx]);
                }

                RhinoApp.WriteLine("{0}", ogrep.badgradsuspected);
                RhinoApp.WriteLine("{0}", ogrep.nonc0suspected);
                RhinoApp.WriteLine("{0}", ogrep.nonc1suspected);

                RhinoApp.WriteLine();
            }
            apex = new Point3d(x[0], x[1], x[2]);
            apices3D[vid] = apex;

            // The 2D apex keeps z = 0 so that it stays in the developed layout.
            apex2d = new Point3d(x[3 * (offset + 1)], x[3 * (offset + 1) + 1],0);
            apices2D[vid] = apex2d;
        }
        
        /// <summary>
        /// curves for connecting the vertex rounding and the edge rounding patches
        /// </summary>
        /// <returns>False if the crease lines at a vertex do not intersect.</returns>
        private bool computeCreaseCurves()
        {
            // For each interior vertex, finds the corner where neighbouring strips meet on each
            // face. It then builds flat quarter patches for type −1 vertices, or develops the star
            // into the plane, places an apex and builds strip, crease and apex surfaces. A failed
            // corner intersection stops with false, and surfaces already added stay in the lists.
            if (verbosity > 0) RhinoApp.WriteLine("vertices to be rounded: {0}", ptMesh.Vertices.Count());
            for (int vid = 0; vid < ptMesh.Vertices.Count(); vid++)
            {
                // Boundary vertices are handled in computeBoundarySurfaces.
                if (ptMesh.Vertices.IsBoundary(vid))
                    continue;
                if (verbosity>1)  RhinoApp.WriteLine(" - vertex {0} rounded", vid);
                int[] halfedges = ptMesh.Vertices.GetIncomingHalfedges(vid);
                int offset = halfedges.Length;
                // Rebuilds the incoming list in rotational order. From an incoming halfedge, its
                // pair leaves the vertex, and the pair's previous halfedge is the next incoming
                // one. Only the first entry of Plankton's list is kept, and the list length sets
                // how many steps are taken.
                for (int i = 1; i < offset; i++)
                {
                    halfedges[i] = ptMesh.Halfedges[ptMesh.Halfedges.GetPairHalfedge(halfedges[i - 1])].PrevHalfedge;
                }


                 for (int j =0;j<offset;j++)
                 {
                     int faceId = ptMesh.Halfedges[halfedges[j]].AdjacentFace;

                     // On halfedge j's face, p1 is this edge's first arc sample. p4 is the last
                     // arc sample of pair(next), the incoming halfedge along the face's other edge
                     // at this vertex.
                     Point3d p1 = controlPointsCylinders[halfedges[j], 0];
                
                      int pairHid = ptMesh.Halfedges.GetPairHalfedge(ptMesh.Halfedges[halfedges[j]].NextHalfedge);
                     Point3d p4 = controlPointsCylinders[pairHid, nsamplepoints - 1];

                     // Corners 0, 2 and 3 are p1, p4 and the face center.
                     quaterRoundedPlanes[halfedges[j], 0] = p1;
                     quaterRoundedPlanes[halfedges[j], 2] = p4;
                     Point3d p5 = ptMesh.Faces.GetFaceCenter(faceId).ToPoint3d();
                     quaterRoundedPlanes[halfedges[j], 3] = p5;

                     // Each strip line runs from an arc end toward its provisional crease point,
                     // and the two lines are intersected as infinite lines.
                     Line l1 = new Line(p1, controlPointsCreaseCurves[halfedges[j], 0]);
                     Line l2 = new Line(p4, controlPointsCreaseCurves[pairHid, nsamplepoints - 1]);
                     double par1 =0, par2=0;
                     // The intersection fails unless the lines come within 1e-3; failure at any
                     // vertex ends the whole computation.
                     bool rc = Intersection.LineLine(l1, l2, out par1, out par2, 1e-3, false);
                     if (rc==false)
                     {
                         RhinoApp.WriteLine("intersection not found");
                          return false;
                     }
                     Point3d p6 = l1.PointAt(par1);

                     quaterRoundedPlanes[halfedges[j], 1] = p6;
                 }

              
                // Type −1 vertices get flat quarter patches and straight strip extensions instead
                // of an apex.
                if (vertexType[vid] < 0)
                {
                    for (int j = 0; j < offset; j++)
                    {
                        List<Point3d> pointsForFace = new List<Point3d>() { quaterRoundedPlanes[halfedges[j], 0], quaterRoundedPlanes[halfedges[j], 1], quaterRoundedPlanes[halfedges[j], 2], quaterRoundedPlanes[halfedges[j], 3], quaterRoundedPlanes[halfedges[j], 0] };

                        Point3d p1 = quaterRoundedPlanes[halfedges[j], 0];
                        Point3d p2 = quaterRoundedPlanes[halfedges[j], 1];

                        int hid = halfedges[j];
                        int hidPair = ptMesh.Halfedges.GetPairHalfedge(hid);
                        int hidPair2 = ptMesh.Halfedges[hidPair].PrevHalfedge;

                        Point3d p3 = quaterRoundedPlanes[hidPair2, 1];
                        Point3d p4 = quaterRoundedPlanes[hidPair2, 2];
                        // The extension length is the shorter of corner 0 to corner 1 here and
                        // corner 1 to corner 2 in the next incoming halfedge's quarter, so it
                        // stops at the nearer corner distance.
                        double lenForCurve = (p1 - p2).Length;
                        if ((p4 - p3).Length < lenForCurve) lenForCurve = (p4 - p3).Length;
                        for (int i = 0; i < nsamplepoints; i++)
                            controlPointsCreaseCurves[hid, i] = controlPointsCylinders[hid, i] + lenForCurve * (halfEdgeDirections3D[hid]);
                        Point3d[] controlPoints = new Point3d[2 * nsamplepoints];

                        for (int i = 0; i < nsamplepoints; i++)
                            controlPoints[i] = controlPointsCylinders[hid, i];
                        for (int i = 0; i < nsamplepoints; i++)
                            controlPoints[i + nsamplepoints] = controlPointsCreaseCurves[hid, i] ;

                        // Lofts the arc row and the shifted row, 2 rows of nsamplepoints points:
                        // degree 1 across, degree 2 along the arc, open in both directions.
                        NurbsSurface nrb =  NurbsSurface.CreateThroughPoints(controlPoints, 2, nsamplepoints, 1, 2, false, false);
                      
                        roundedMesh.Add(nrb);

                        Polyline polyline = new Polyline(pointsForFace);
                        // The quarter 0-1-2-3, closed back to its first point, is meshed as a flat
                        // patch.
                        Mesh patch = Mesh.CreatePatch(polyline, 1e-3, null, null, null, null, false, 0);
                        roundedMeshFaces.Add(patch);
                    }
                }
            
               
                
                else
                {
                    // Initial apex: the vertex moved vertexDepth along its computed normal. The
                    // solvers start from here.
                    Point3d apex = ptMesh.Vertices[vid].ToPoint3d() + vertexDepth* vertexNormals[vid];
                    apices3D[vid] = apex;

                    // trans turns vectors by −90° about the Z axis, which gives in-plane
                    // perpendiculars in the developed XY layout. pl is the first target frame,
                    // with origin (1,0,0), X toward the world origin and Y toward +Y.
                    Transform trans = Transform.Rotation(-Math.PI * 0.5, new Point3d(0, 0, 0));
                    Plane pl = new Plane(new Point3d(1, 0, 0),new Point3d(0, 0, 0),new Point3d(1, 1, 0));

                    for (int j = 0; j < offset; j++)
                    {
                        int hid = halfedges[j];
                        // Quarter frame with origin at corner 2, X toward corner 1 and Y toward
                        // the face center. Mapping it onto pl lays the quarter flat, with its
                        // corner-2-to-corner-1 edge along pl's X axis.
                        Plane quaterPlane = new Plane(quaterRoundedPlanes[hid, 2], quaterRoundedPlanes[hid, 1], quaterRoundedPlanes[hid, 3]);
                        Transform planeper = Transform.PlaneToPlane(quaterPlane, pl);

                        Point3d p1 = quaterRoundedPlanes[hid, 0];
                        Point3d p2 = quaterRoundedPlanes[hid, 1];
                        Point3d p3 = quaterRoundedPlanes[hid, 2];

                        Point3d p4 = quaterRoundedPlanes[hid, 3];

                        p1.Transform(planeper);
                        p2.Transform(planeper);
                        p3.Transform(planeper);
                        p4.Transform(planeper);

                        quaterRoundedPlanesDev[hid, 0] = (p1);
                        quaterRoundedPlanesDev[hid, 1] = (p2);
                        quaterRoundedPlanesDev[hid, 2] = (p3);
                        quaterRoundedPlanesDev[hid, 3] = (p4);

                        // 2D direction of this strip, from corner 0 toward corner 1 in the layout.
                        halfEdgeDirections2D[hid] = p2 - p1;
                        halfEdgeDirections2D[hid].Unitize();

                        // vecPoint1 is the layout perpendicular of that direction, pointing across
                        // the strip.
                        Vector3d vecPoint1 = ((p2 - p1)) / ((p2 - p1)).Length;
                        vecPoint1.Transform(trans);
                     

                        // The strip is unrolled to a width of twice roundingArcLength, which is
                        // the full arc because roundingArcLength holds half of it. For r = 0.25 at
                        // a cube edge the width is 0.393.
                        Point3d inP1 = p1 + (vecPoint1) * 2 * (roundingArcLength[hid]);
                        Point3d inP2 = p2 + (vecPoint1) * 2 * (roundingArcLength[hid]);
                     


                        for (int i = 0; i < nsamplepoints; i++)
                        {
                            // Arc samples are spread evenly across the unrolled width, starting at
                            // corner 0.
                            controlPointsCylinders2D[hid, i] = p1 + (vecPoint1) * 2 * i * (roundingArcLength[hid]) / (nsamplepoints - 1);
                        }

                        // The next frame starts at the far side of this strip. The next quarter's
                        // corner 2 is this halfedge's last arc sample, so that quarter is laid
                        // flat next to the strip.
                        pl = new Plane(inP1, inP2, inP1 + (vecPoint1));
                    }

                  
                    // The unrolled chain ends at the last strip's last 2D sample, moved along its
                    // 2D direction by the 3D distance from that sample to the first quarter's
                    // corner 1.
                    double finalSegmentLength = (quaterRoundedPlanes[halfedges[0], 1] - controlPointsCylinders[halfedges[offset - 1], nsamplepoints - 1]).Length;

                    lastDevelopedPoints[vid] = controlPointsCylinders2D[halfedges[offset-1], nsamplepoints - 1] + finalSegmentLength * halfEdgeDirections2D[halfedges[offset - 1]];
                   // If this end misses the first quarter's developed corner 1 by more than 0.01,
                   // the layout does not close and the open solver is used; otherwise the closed
                   // solver is used.
                   if ( (lastDevelopedPoints[vid] - quaterRoundedPlanesDev[halfedges[0], 1]).Length > 0.01)
                   {
                       Point3d dev_p1 = controlPointsCylinders2D[halfedges[offset - 1], nsamplepoints - 1];
                       Point3d dev_p2 = quaterRoundedPlanesDev[halfedges[0], 2];
                       Point3d dev_p3 = lastDevelopedPoints[vid];
                       Point3d dev_p4 = quaterRoundedPlanesDev[halfedges[0], 1];
                       Vector3d dev_p2p1 = dev_p1 - dev_p2;
                       dev_p2p1.Transform(trans);
                       Vector3d dev_p4p3 = dev_p3 - dev_p4;
                       dev_p4p3.Transform(trans);

                       // The 2D apex starts where two perpendicular bisectors cross. Each line
                       // starts at a segment's midpoint and runs along the segment turned by −90°,
                       // so every point on it is equidistant from that segment's ends.
                       Line a = new Line((dev_p1 + dev_p2) * 0.5, dev_p2p1, 10);
                       Line b = new Line((dev_p3 + dev_p4) * 0.5, dev_p4p3, 10);

                       double par1=0, par2=0;
                       Intersection.LineLine(a, b, out par1, out par2, 1e-3, false);
                       apices2D[vid] = a.PointAt(par1);

                       // tempPoints records each apex before and after its optimization.
                       tempPoints.Add(apices3D[vid]);
                       computeApexOpen2(vid);
                       tempPoints.Add(apices3D[vid]);
                   }
                   else 
                   {
                       // Same bisector construction for a closed layout: corner 0 of the last
                       // quarter with corner 2 of the first, and corner 0 of the first with corner
                       // 2 of the second.
                       Point3d v_p1 = quaterRoundedPlanesDev[halfedges.Last(), 0];
                       Point3d v_p2 = quaterRoundedPlanesDev[halfedges[0], 2];
                       Point3d v_p3 = quaterRoundedPlanesDev[halfedges[0], 0];
                       Point3d v_p4 = quaterRoundedPlanesDev[halfedges[1], 2];
                       Vector3d v_p2p1 = v_p1 - v_p2;
                       v_p2p1.Transform(trans);

                       Vector3d v_p4p3 = v_p3 - v_p4;
                       v_p4p3.Transform(trans);

                       Line a = new Line((v_p1 + v_p2) * 0.5, v_p2p1, 10.0);
                       Line b = new Line((v_p3 + v_p4) * 0.5, v_p4p3, 10.0);

                       double par1, par2;
                       Intersection.LineLine(a, b, out par1, out par2, 0.00001, false);

                        apices2D[vid] = a.PointAt(par1);
                        tempPoints.Add(apices3D[vid]);
                        computeApexClosed(vid);
                       tempPoints.Add(apices3D[vid]);
                    }
                    Point3d apex2d = apices2D[vid];
                    apex = apices3D[vid];

                    for (int i = 0; i < offset; i++)
                    {
                        int hid = halfedges[i];

                        Point3d[] controlPoints;

                        for (int j = 0; j < nsamplepoints; j++)
                        {

                            // Each crease point is the arc sample moved along the edge direction
                            // until its 3D distance to the apex equals its developed distance to
                            // the 2D apex.
                            double length = computeLength(controlPointsCylinders[hid, j], controlPointsCylinders2D[hid, j], apex, apex2d, halfEdgeDirections3D[hid], halfEdgeDirections2D[hid]);




                            controlPointsCreaseCurves[hid, j] = controlPointsCylinders[hid, j] + length * halfEdgeDirections3D[hid];
                            controlPointsCreaseCurves2D[hid, j] = controlPointsCylinders2D[hid, j] + length * halfEdgeDirections2D[hid];
                        }

                        controlPoints = new Point3d[2 * nsamplepoints];

                        for (int j = 0; j < nsamplepoints; j++)
                            controlPoints[j] = controlPointsCylinders[hid, j];
                        for (int j = 0; j < nsamplepoints; j++)
                            controlPoints[j + nsamplepoints] = controlPointsCreaseCurves[hid, j] ;
                        // Strip surface from the arc to the crease curve.
                        NurbsSurface nrb =  NurbsSurface.CreateThroughPoints(controlPoints, 2, nsamplepoints, 1, 2, false, false);

                        controlPoints = new Point3d[2 * nsamplepoints];

                        for (int j = 0; j < nsamplepoints; j++)
                            controlPoints[j] = controlPointsCreaseCurves[hid, j];
                        // The second surface runs from the crease curve to a row 99% of the way to
                        // the apex, so its far row stays 1% short of collapsing onto the apex.
                        for (int j = 0; j < nsamplepoints; j++)
                            controlPoints[j + nsamplepoints] = 0.99 * apices3D[vid]+ (0.01)* controlPointsCreaseCurves[hid, j] ;
                       NurbsSurface nrb2 = NurbsSurface.CreateThroughPoints(controlPoints, 2, nsamplepoints, 1, 2, false, false);

                        roundedMesh.Add(nrb);
                        roundedMesh.Add(nrb2);
                    }

                    for (int i = 0; i < offset; i++)
                    {
                        int hid = halfedges[i];

                        Point3d creasePoint = controlPointsCreaseCurves[hid, 0];
                        int pairNextHid = ptMesh.Halfedges.GetPairHalfedge(ptMesh.Halfedges[halfedges[i]].NextHalfedge);
                        Point3d creasePoint2 = controlPointsCreaseCurves[pairNextHid, nsamplepoints - 1];

                        // Triangular apex patch spanning this edge's first crease point, the next
                        // edge's last crease point on the same face, and the apex.
                        Surface apexPatch = NurbsSurface.CreateFromCorners(creasePoint, creasePoint2, apex);

                        Point3d controlPointRect = controlPointsCylinders[hid, 0];
                        Point3d controlPointRect2 = controlPointsCylinders[pairNextHid, nsamplepoints - 1];
                        Point3d faceCenter = ptMesh.Faces.GetFaceCenter(ptMesh.Halfedges[hid].AdjacentFace).ToPoint3d();

                        // Flat face piece bounded by both crease points, both arc ends and the
                        // face center.
                        List<Point3d> pointsForFace = new List<Point3d>() { creasePoint, creasePoint2, controlPointRect2, faceCenter, controlPointRect, creasePoint };

                        Polyline polyline = new Polyline(pointsForFace);
                        Mesh patch = Mesh.CreatePatch(polyline, 1e-3, null, null, null, null, false, 0);
                        roundedMeshFaces.Add(patch);

                        roundedMesh.Add(apexPatch);
                        
                    }
                }
            }

            // Boundary patches run after all interior vertices, because they read and rewrite
            // quarter points set above.
            computeBoundarySurfaces();
            return true;
        }

        /// <summary>
        /// Using the already computed boundary points for the rounding patches of a vertex
        /// to compute the rounding patches
        /// </summary>
        private void computeBoundarySurfaces()
        {
            // Adds patches near boundary vertices in three passes. Halfedges with a face that
            // touch a boundary vertex get a quarter patch and updated quarter points. Boundary
            // corners of valence 2 or less get a corner patch. Strips ending at a boundary vertex
            // are capped by a surface that ends in a plane.
            for (int hid = 0; hid < ptMesh.Halfedges.Count(); hid++)
            {
                if (ptMesh.Halfedges.IsBoundary(hid))
                    continue;

                // Start vertex on the boundary: the previous halfedge hp ends there, and the line
                // through this halfedge's corners 0 and 1 is cut with hp's edge line.
                if (ptMesh.Vertices.IsBoundary(ptMesh.Halfedges[hid].StartVertex))
                {
                    //first compute the intersection

                    int hp = ptMesh.Halfedges[hid].PrevHalfedge;

                    Point3d p1 = ptMesh.Vertices[ptMesh.Halfedges[hp].StartVertex].ToPoint3d();
                    Point3d p2 = ptMesh.Vertices[ptMesh.Halfedges.EndVertex(hp)].ToPoint3d();


                    Point3d p3 = quaterRoundedPlanes[hid, 0];
                    Point3d p4 = quaterRoundedPlanes[hid, 1];

                    Line line1 = new Line(p1, p2);
                    Line line2 = new Line(p3, p4);

                    double R1, R2;
                    Intersection.LineLine(line1, line2, out R1, out R2, 1e-5, false);

                    Point3d roundingPointS = line1.PointAt(R1);

                    // The patch spans corner 0, the cut point, hp's midpoint and the face center.
                    List<Point3d> pointsForFace = new List<Point3d>() { p3, roundingPointS, (p1 + p2) * 0.5, quaterRoundedPlanes[hid, 3], p3 };

                    Polyline polyline = new Polyline(pointsForFace);

                    //now update the quaterPoints of the previous halfedge
                    quaterRoundedPlanes[hp, 0] = ((p1 + p2) * 0.5);
                    // hp's quarter is rewritten to the boundary-side points. The end-vertex block
                    // below reads hp's corners 1 and 2, so for a halfedge with both ends on the
                    // boundary this block must run first.
                    quaterRoundedPlanes[hp, 1] = roundingPointS;
                    quaterRoundedPlanes[hp, 2] = p3;
                    quaterRoundedPlanes[hp, 3] = quaterRoundedPlanes[hid, 3];

                    Mesh patch = Mesh.CreatePatch(polyline, 1e-3, null, null, null, null, false, 0);
                    roundedMeshFaces.Add(patch);

                }
                // End vertex on the boundary: the next edge hn leaves it, and the line through
                // hp's corners 1 and 2 is cut with hn's edge line.
                if (ptMesh.Vertices.IsBoundary(ptMesh.Halfedges.EndVertex(hid)))
                {
                    //first compute the intersection
                    int hn = ptMesh.Halfedges[hid].NextHalfedge;
                    int hp = ptMesh.Halfedges[hid].PrevHalfedge;
                    Point3d p1 = ptMesh.Vertices[ptMesh.Halfedges[hn].StartVertex].ToPoint3d();
                    Point3d p2 = ptMesh.Vertices[ptMesh.Halfedges.EndVertex(hn)].ToPoint3d();

                    Point3d p3 = quaterRoundedPlanes[hp, 1];
                    Point3d p4 = quaterRoundedPlanes[hp, 2];

                    Line line1 = new Line(p1, p2);
                    Line line2 = new Line(p3, p4);

                    double R1, R2;
                    Intersection.LineLine(line1, line2, out R1, out R2, 1e-5, false);

                    Point3d roundingPointS = line1.PointAt(R1);

                    List<Point3d> pointsForFace = new List<Point3d>() { p4, roundingPointS, (p1 + p2) * 0.5, quaterRoundedPlanes[hp, 3], p4 };

                    Polyline polyline = new Polyline(pointsForFace);

                    // This halfedge's corner 0 becomes hp's corner 2, corner 1 becomes the cut
                    // point and corner 2 becomes hn's midpoint; corner 3 keeps its value.
                    quaterRoundedPlanes[hid, 0] = p4;
                    quaterRoundedPlanes[hid, 1] = roundingPointS;
                    quaterRoundedPlanes[hid, 2] = ((p1 + p2) * 0.5);

                    Mesh patch = Mesh.CreatePatch(polyline, 1e-3, null, null, null, null, false, 0);
                    roundedMeshFaces.Add(patch);
                }
            }

            // Boundary corners: for boundary halfedges whose start vertex has valence 2 or less, a
            // patch is built from hp2's corner 2, the vertex itself, and this halfedge's corners 0
            // and 3. The previous halfedge's quarter is then rewritten to match.
            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
            {
                if (!ptMesh.Halfedges.IsBoundary(hid))
                    continue;
                if (ptMesh.Vertices.GetValence(ptMesh.Halfedges[hid].StartVertex) > 2)
                    continue;
                int vs = ptMesh.Halfedges[hid].StartVertex;
                int hp2 = ptMesh.Halfedges[ptMesh.Halfedges[hid].PrevHalfedge].PrevHalfedge;
                List<Point3d> pointsForFace = new List<Point3d>() { quaterRoundedPlanes[hp2, 2], ptMesh.Vertices[vs].ToPoint3d(), quaterRoundedPlanes[hid, 0], quaterRoundedPlanes[hid, 3], quaterRoundedPlanes[hp2, 2] };

                Polyline polyline = new Polyline(pointsForFace);
                quaterRoundedPlanes[ptMesh.Halfedges[hid].PrevHalfedge, 0] = (quaterRoundedPlanes[hp2, 2]);
                quaterRoundedPlanes[ptMesh.Halfedges[hid].PrevHalfedge, 1] = ptMesh.Vertices[vs].ToPoint3d();
                quaterRoundedPlanes[ptMesh.Halfedges[hid].PrevHalfedge, 2] = quaterRoundedPlanes[hid, 0];
                quaterRoundedPlanes[ptMesh.Halfedges[hid].PrevHalfedge, 3] = (quaterRoundedPlanes[hid, 3]);
                Mesh patch = Mesh.CreatePatch(polyline, 1e-3, null, null, null, null, false, 0);
                roundedMeshFaces.Add(patch);
            }



            // Caps the strips of halfedges with faces on both sides whose end vertex is on the
            // boundary.
            for (int hid = 0; hid < ptMesh.Halfedges.Count; hid++)
            {
                if (!ptMesh.Vertices.IsBoundary(ptMesh.Halfedges.EndVertex(hid)) || ptMesh.Halfedges.IsBoundary(hid) || ptMesh.Halfedges.IsBoundary(ptMesh.Halfedges.GetPairHalfedge(hid)))
                    continue;
                int hidPair = ptMesh.Halfedges.GetPairHalfedge(hid);
                int ve2 = ptMesh.Halfedges.EndVertex(hid);
                int ve = ptMesh.Halfedges.EndVertex(ptMesh.Halfedges[hid].NextHalfedge);
                int vs = ptMesh.Halfedges[ptMesh.Halfedges[hidPair].PrevHalfedge].StartVertex;

                // The plane passes through the boundary end vertex, its neighbour along the next
                // edge of this face, and its neighbour along the pair face's previous edge.
                Plane interPlane = new Plane(ptMesh.Vertices[ve2].ToPoint3d(), ptMesh.Vertices[ve].ToPoint3d(),  ptMesh.Vertices[vs].ToPoint3d());
                double tPar=0;

                Point3d[] controlPoints = new Point3d[2 * nsamplepoints];
                for (int i = 0; i < nsamplepoints; i++)
                {
                    // Each arc sample is moved along the edge line onto that plane. The hit point
                    // becomes both the crease point and the far row of the loft.
                    Line l = new Line(controlPointsCylinders[hid, i], halfEdgeDirections3D[hidPair]);
                    controlPoints[i] = controlPointsCylinders[hid, i];
                    Intersection.LinePlane(l, interPlane, out tPar);
                    controlPoints[i + nsamplepoints] = l.PointAt(tPar);
                    controlPointsCreaseCurves[hid, i] = l.PointAt(tPar);
                }

                NurbsSurface nrb = NurbsSurface.CreateThroughPoints(controlPoints, 2, nsamplepoints, 1, 2, false, false);

                roundedMesh.Add(nrb);
                
            }
        }
        /// <summary>
        /// computes the correct distance of the last control points of the rounding surface and the apex of a vertex rounding patch
        /// </summary>
        private double computeLength(Point3d cAi, Point3d cAi2D, Point3d apex3D, Point3d apex2D, Vector3d dir3D, Vector3d dir2D)
        {
            // Finds the distance L along the unit edge directions at which |c + L·d − A| in 3D
            // equals |c′ + L·d′ − A′| in the layout. With unit d and d′ the L² terms cancel,
            // giving L = ½(|c′ − A′|² − |c − A|²)/((c − A)·d − (c′ − A′)·d′). Example: c = c′ = 0,
            // A = (2,0,0), A′ = (0,3,0), d = d′ = (1,0,0) gives L = 2.5 / −2 = −1.25, and both
            // distances become 3.25. A zero denominator has no solution.
            double len = (1.0 / 2) * (-Vector3d.Multiply(cAi - apex3D, cAi - apex3D) + Vector3d.Multiply(cAi2D - apex2D, cAi2D - apex2D)) / (Vector3d.Multiply(cAi - apex3D, dir3D) - Vector3d.Multiply(cAi2D - apex2D, dir2D));
            return len;
        }
        #endregion




        #region variables
        Mesh rmesh;
        bool isConvex;

        /// <summary>
        /// Plankton copy of the input; every array below uses its indices.
        /// </summary>
        public PlanktonMesh ptMesh;

        /// <summary>
        /// Output NURBS surfaces: strips, crease surfaces and apex patches.
        /// </summary>
        public List<Surface> roundedMesh;

        /// <summary>
        /// Output flat meshed patches on the original faces.
        /// </summary>
        public List<Mesh> roundedMeshFaces;
        /// <summary>
        /// Unit vertex normals from computeVertexNormal; zero for boundary vertices.
        /// </summary>
        public Vector3d[] vertexNormals;
        public Vector3d[] vertexNormalsF; //normals at the vertex computed with faces
        public Vector3d[] vertexNormalsHE; //normals at the vertex computed with halfedges
        public Vector3d[] faceNormals;

        double uniformRoundingRadius;
        double uniformArclength;
        bool optimizeApices;

        /// <summary>
        /// End of the unrolled chain for each vertex, used by nlcfuncOpen_jac in place of the first
        /// corner.
        /// </summary>
        Point3d[] lastDevelopedPoints;
        /// <summary>
        /// Per-halfedge sizes from the chosen option. roundingArcLength holds half the arc, and
        /// roundingAngle is the angle between the two faces.
        /// </summary>
        double[] roundingMaterialLoss;
        double[] roundingRadius;
        double[] roundingArcLength;
        double[] roundingAngle;
        double[] roundingDistance;
        double[] roundingDistanceAxis;

        /// <summary>
        /// Four points per halfedge: 0 and 2 are the arc ends of this edge and the next edge on the
        /// face, 1 is where their strip lines meet, and 3 is the face center. The Dev copy holds
        /// the same points in the developed layout.
        /// </summary>
        Point3d[,] quaterRoundedPlanes; 
        Point3d[,] quaterRoundedPlanesDev; 

        int verbosity;
        double vertexDepth;

        /// <summary>
        /// Apex for each vertex in 3D and in the layout (z = 0); only type 1 vertices get one.
        /// </summary>
        Point3d[] apices3D;
        Point3d[] apices2D; 
        /// <summary>
        /// Arc samples per halfedge, with index 0 on the halfedge's own face. The crease arrays
        /// hold the matching points toward the vertex.
        /// </summary>
        public Point3d[,] controlPointsCylinders;
        public Point3d[,] controlPointsCreaseCurves;

        public Point3d[,] controlPointsCylinders2D;
        public Point3d[,] controlPointsCreaseCurves2D;


        
        /// <summary>
        /// Apex positions before and after each optimization.
        /// </summary>
        public List<Point3d> tempPoints;
        Vector3d[] halfEdgeDirections3D;
        Vector3d[] halfEdgeDirections2D;

        /// <summary>
        /// −1 for a flat-patch vertex, 1 for an apex vertex, and 0 where no normal was computed.
        /// </summary>
        int[] vertexType;
        /// <summary>
        /// Per-halfedge limits: the signed face-center distance and the doubled loss cap.
        /// </summary>
        double[] maxRoundingDistance;
        double[] maxRoundingLoss;
        /// <summary>
        /// Sign for each halfedge with faces on both sides; it places the cylinder axis.
        /// </summary>
        int[] halfedgeParities;
        /// <summary>
        /// Solver variable for each halfedge, or −1 when both of its ends are on the boundary.
        /// </summary>
        int[] halfedgeVariableIndex;

        /// <summary>
        /// nVarsDevelopable is also the index of the bound variable in the sizing solve.
        /// </summary>
        int nVarsDevelopable;
        int nInequalityConstraints;
        int nEqualityConstraints;

        /// <summary>
        /// 0 for equal radius, 1 for equal distance, 2 for optimized loss. Both this option and
        /// radiusPercentage default to 0.
        /// </summary>
        int roundingOption;
        double radiusPercentage;
        #endregion

    }
}
