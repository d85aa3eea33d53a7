/*
 * Builds a convex hull mesh from a point cloud one point at a time, and can optionally push it
 * outward by a skin width or cap its vertex count. CreateConvexHull merges near-duplicate points
 * and moves up to four extreme points to the front of the list. It then feeds every point through
 * AddPoint, whose state machine grows the mesh from one vertex to a segment, then to a two-faced
 * polygon, then to a closed polyhedron. The fields hold per-build state and are reset at the start
 * of CreateConvexHull. After degenerate faces are repaired, a skin or vertex limit is applied by
 * rebuilding the hull as a box cut down by offset face planes.
 */
namespace App.ConvexHull
{
  using System;
  using System.Collections.Generic;
  using DigitalRune;
  using DigitalRune.Geometry;
  using DigitalRune.Geometry.Meshes;
  using DigitalRune.Geometry.Shapes;
  using DigitalRune.Mathematics;
  using DigitalRune.Mathematics.Algebra;
  
  internal class ConvexHullBuilder
  {
    /// <summary>
    /// Distance each face plane is pushed outward along its normal. When this is zero and the hull
    /// has fewer vertices than the limit, the hull is returned unchanged.
    /// </summary>
    private readonly float _skinWidth;
    /// <summary>
    /// The plane-cutting loop stops once the rebuilt mesh reaches this many vertices, so the result
    /// may be a looser hull than the input allows.
    /// </summary>
    private readonly int _vertexLimit;
    /// <summary>
    /// Stage of growth the mesh has reached; AddPoint uses it to pick the insertion routine for the
    /// next point.
    /// </summary>
    private BuildState _state;
    private DcelMesh _mesh;
    /// <summary>
    /// Faces still on the hull, used for visibility tests and the degeneracy pass. Faces swallowed
    /// by a new point are removed, and the new fan is added.
    /// </summary>
    private List<DcelFace> _faces;
    /// <summary>
    /// Edges whose Tag was set during one AddPointToPolyhedron call, kept so every tag can be reset
    /// to 0 before the next call.
    /// </summary>
    private List<DcelEdge> _taggedEdges;
    /// <summary>
    /// When set, a point in the polygon stage is merged into the polygon instead of raising a
    /// pyramid. It is set up front for (near) coplanar input and is never cleared until the next
    /// build.
    /// </summary>
    private bool _isPlanar;
    
    public ConvexHullBuilder(
      int vertexLimit, 
      float skinWidth)
    {
      this._skinWidth = skinWidth;
      this._vertexLimit = vertexLimit;
    }
    
    /// <summary>
    /// Returns null for empty input; otherwise returns the hull, or the skinned or vertex-limited
    /// box cut toward it.
    /// </summary>
    public DcelMesh CreateConvexHull(
      IEnumerable<Vector3F> inputPoints)
    {
      this._state = BuildState.Empty;
      this._isPlanar = false;
      this._mesh = new DcelMesh();
      this._faces = new List<DcelFace>();
      this._taggedEdges = new List<DcelEdge>();
      List<Vector3F> points = new List<Vector3F>(inputPoints);
      if (points.Count == 0)
      {
        return null;
      }

      var aabb = new Aabb(points[0], points[0]);
      foreach (var point in points)
      {
        aabb.Grow(point);
      }

      var center = aabb.Center;
      // The tolerance grows with the box size. For example, an extent of length 99 gives 100 ×
      // EpsilonF, so large clouds get a proportionally coarser merge distance.
      var epsilon = 
        Numeric.EpsilonF * (1.0f + aabb.Extent.Length);
      // Quadratic merge of near-equal points. Of two points within epsilon, the one farther from
      // the box center is kept, so merging never pulls the hull inward.
      var uniquePoints = new List<Vector3F>();
      for (int pointIndex = 0; pointIndex < points.Count; pointIndex++)
      {
        var point = points[pointIndex];
        bool isUnique = true;
        for (int uniqueIndex = 0; uniqueIndex < uniquePoints.Count; uniqueIndex++)
        {
          var uniquePoint = uniquePoints[uniqueIndex];
          if (Vector3F.AreNumericallyEqual(point, uniquePoint, epsilon))
          {
            if ((point - center).LengthSquared > (uniquePoint - center).LengthSquared)
            {
              uniquePoints[uniqueIndex] = point;
            }

            isUnique = false;
            break;
          }
        }

        if (isUnique)
        {
          uniquePoints.Add(point);
        }
      }

      points = uniquePoints;
      // Reorders the list so that index 0 has the lowest X, index 1 the highest X, index 2 the
      // point farthest from their line, and index 3 the point farthest from that triangle's plane.
      // Adding these first starts the hull from a wide tetrahedron.
      if (points.Count >= 4)
      {
        var minPoint = points[0];
        var minIndex = 0;
        for (int i = 1; i < points.Count; i++)
        {
          var candidate = points[i];
          if (candidate.X < minPoint.X)
          {
            minPoint = candidate;
            minIndex = i;
          }
        }

        // Swap rather than insert, so no point is lost or duplicated; the same holds for the later
        // swaps.
        points[minIndex] = points[0];
        points[0] = minPoint;
        var maxPoint = points[0];
        var maxIndex = 0;
        for (int i = 1; i < points.Count; i++)
        {
          var candidate = points[i];
          if (candidate.X > maxPoint.X)
          {
            maxPoint = candidate;
            maxIndex = i;
          }
        }

        points[maxIndex] = points[1];
        points[1] = maxPoint;
        var direction = maxPoint - minPoint;
        // Normalizing fails when the min and max points coincide, for example when every point has
        // the same X. The cloud is then treated as flat.
        if (!direction.TryNormalize())
        {
          this._isPlanar = true;
        }

        var line = new Line(minPoint, direction);
        var farPoint = points[0];
        var farIndex = 0;
        var maxLineDistance = 
          GetDistanceSquared(line, farPoint);
        for (int i = 1; i < points.Count; i++)
        {
          var candidate = points[i];
          var lineDistance = 
            GetDistanceSquared(line, candidate);
          if (lineDistance > maxLineDistance)
          {
            maxLineDistance = lineDistance;
            farPoint = candidate;
            farIndex = i;
          }
        }

        // Indices 0 and 1 already hold the segment ends, so a far point found at index 2 or lower
        // stays where it is.
        if (farIndex > 2)
        {
          points[farIndex] = points[2];
          points[2] = farPoint;
        }

        var triangle = new Triangle(minPoint, maxPoint, farPoint);
        var triangleNormal = triangle.Normal;
        var apexPoint = points[0];
        var apexIndex = 0;
        var maxPlaneDistance = 
          Math.Abs(Vector3F.Dot(triangleNormal, apexPoint - triangle.Vertex0));
        for (int i = 1; i < points.Count; i++)
        {
          var candidate = points[i];
          var planeDistance = 
            Math.Abs(Vector3F.Dot(triangleNormal, candidate - triangle.Vertex0));
          if (planeDistance > maxPlaneDistance)
          {
            maxPlaneDistance = planeDistance;
            apexPoint = candidate;
            apexIndex = i;
          }
        }

        if (apexIndex > 3)
        {
          points[apexIndex] = points[3];
          points[3] = apexPoint;
        }

        // Every point lies within epsilon of the first triangle's plane, so later points are
        // merged into a polygon instead of forming a volume.
        if (maxPlaneDistance < epsilon)
        {
          this._isPlanar = true;
        }
      }

      // Every remaining point goes through AddPoint, the four reordered ones first; the state
      // machine decides how each one changes the mesh.
      foreach (var point in points)
      {
        this.AddPoint(point);
      }

      this.RemoveDegenerateFaces();

      // Two faces means a flat hull, front and back, which cannot be cut into a skin.
      if (this._mesh.Faces.Count == 2 ||
        (Numeric.IsZero(this._skinWidth) && this._mesh.Vertices.Count < this._vertexLimit))
      {
        return this._mesh;
      }

      // Collects one outward plane per face, shifted by the skin width. Faces whose normal cannot
      // be normalized (zero area) are skipped.
      var planes = new List<Plane>();
      foreach (var face in 
        this._mesh.Faces)
      {
        var faceNormal = face.Normal;
        if (faceNormal.TryNormalize())
        {
          var plane = new Plane(
            faceNormal, 
            face.Boundary.Origin.Position);
          plane.DistanceFromOrigin = plane.DistanceFromOrigin +
            this._skinWidth;
          bool isMerged = false;
          for (int planeIndex = 0; planeIndex < planes.Count; planeIndex++)
          {
            var existingPlane = planes[planeIndex];
            // A dot product of about 1 means two faces point the same way. Only one plane is kept,
            // with the larger distance, so the looser of the two bounds the result.
            if (Numeric.AreEqual(Vector3F.Dot(
              plane.Normal, 
              existingPlane.Normal), 1.0f))
            {
              planes[planeIndex] = new Plane(
                plane.Normal, 
                Math.Max(plane.DistanceFromOrigin, existingPlane.DistanceFromOrigin));
              isMerged = true;
              break;
            }
          }

          if (!isMerged)
          {
            planes.Add(plane);
          }
        }
      }

      // The unit cube's vertices are mapped by sign onto the bounding box's corners. Each cut
      // plane then trims this box toward the hull. The box is grown by the skin width, as the
      // planes are, so that its sides get the skin too.
      var skin = new Vector3F(this._skinWidth, this._skinWidth, this._skinWidth);
      aabb = new Aabb(aabb.Minimum - skin, aabb.Maximum + skin);
      this._mesh = DcelMesh.CreateCube();
      foreach (var vertex in 
        this._mesh.Vertices)
      {
        vertex.Position = new Vector3F(
          vertex.Position.X < 0.0f ? 
            aabb.Minimum.X : 
            aabb.Maximum.X, 
          vertex.Position.Y < 0.0f ? 
            aabb.Minimum.Y : 
            aabb.Maximum.Y, 
          vertex.Position.Z < 0.0f ? 
            aabb.Minimum.Z : 
            aabb.Maximum.Z);
      }
  
      // Each pass applies the plane that GetIndexOfBestPlane ranks highest. Planes are consumed
      // whether or not they pass the check below.
      while (planes.Count > 0 && this._mesh.Vertices.Count < this._vertexLimit)
      {
        int bestIndex = 
          GetIndexOfBestPlane(
          planes, 
          this._mesh);
        if (bestIndex < 0)
        {
          break;
        }

        var cutPlane = planes[bestIndex];
        planes.RemoveAt(bestIndex);
        // Measures each input point against the unshifted face plane (distance minus skin width).
        // A point more than epsilon beyond it means the plane would cut away input, so the plane
        // is not used.
        bool isPointOutside = false;
        foreach (var point in points)
        {
          float distance = Vector3F.Dot(
            point, 
            cutPlane.Normal) - 
            (cutPlane.DistanceFromOrigin - 
            this._skinWidth);
          if (distance > epsilon)
          {
            isPointOutside = true;
            break;
          }
        }

        if (!isPointOutside)
        {
          this._mesh.CutConvex(
            cutPlane);
        }
      }

      return this._mesh;
    }

    /// <summary>
    /// Dispatches on _state; the default branch serves the Volume state. Each branch advances
    /// _state itself when the mesh changes dimension.
    /// </summary>
    public void AddPoint(
      Vector3F point)
    {
      switch (this._state)
      {
        case BuildState.Empty:
          AddFirstPoint(
            point);
          return;
        case BuildState.OnePoint:
          AddSecondPoint(
            point);
          return;
        case BuildState.Segment:
          AddPointToSegment(
            point);
          return;
        case BuildState.Planar:
          AddPointToPlanarHull(
            point);
          return;
        default:
          AddPointToPolyhedron(
            point);
          return;
      }
    }

    /// <summary>
    /// The mesh's entry vertex has no edge yet; later stages reach the whole structure through
    /// _mesh.Vertex.
    /// </summary>
    private void AddFirstPoint(
      Vector3F point)
    {
      this._mesh.Vertex = new DcelVertex(
        point, 
        null);
      this._mesh.Dirty = true;
      this._state = BuildState.OnePoint;
    }

    /// <summary>
    /// A point equal to the first vertex is ignored. Otherwise two twin half-edges form a segment
    /// with no faces and no Next or Previous links, and each vertex refers to the half-edge leaving
    /// it.
    /// </summary>
    private void AddSecondPoint(
      Vector3F point)
    {
      if (Vector3F.AreNumericallyEqual(
        this._mesh.Vertex.Position, 
        point))
      {
        // No change.
        return;
      }
  
      var newVertex = new DcelVertex(
        point, 
        null);
      var edge = new DcelEdge();
      var twin = new DcelEdge();
      edge.Origin = 
        this._mesh.Vertex;
      twin.Origin = newVertex;
      edge.Twin = twin;
      twin.Twin = edge;
      this._mesh.Vertex.Edge = 
        edge;
      newVertex.Edge = twin;
      this._mesh.Dirty = true;
      this._state = BuildState.Segment;
    }

    private void AddPointToSegment(
      Vector3F point)
    {
      // Points matching either end are ignored. The end vertex is reached as the twin's origin,
      // because the segment has no Next link.
      if (Vector3F.AreNumericallyEqual(
        point, 
        this._mesh.Vertex.Position) || 
        Vector3F.AreNumericallyEqual(
        point, 
        this._mesh.Vertex.Edge.Twin.
        Origin.Position))
      {
        // No change.
        return;
      }

      var edge = this._mesh.Vertex.Edge;
      var position = DcelMesh.GetPointPosition(
        point, 
        this._mesh.Vertex.Edge);
      // BeforeStart and AfterEnd lie on the line beyond an end, so that end vertex is moved to
      // stretch the segment. A point between the ends adds nothing. Any other point is off the
      // line and starts a triangle.
      switch (position)
      {
        case PointPosition.BeforeStart:
          edge.Origin.Position = point;
          this._mesh.Dirty = true;
          return;
        case PointPosition.AfterEnd:
          edge.Twin.Origin.Position = point;
          this._mesh.Dirty = true;
          return;
        case PointPosition.OnSegment:
          return;
        default:
          this._state = BuildState.Planar;
          var vertex0 = this._mesh.Vertex;
          var vertex1 = edge.Twin.Origin;
          var vertex2 = new DcelVertex(
            point, 
            null);
          var edge01 = edge;
          var edge10 = edge01.Twin;
          var edge12 = new DcelEdge();
          var edge21 = new DcelEdge();
          var edge02 = new DcelEdge();
          var edge20 = new DcelEdge();
          var frontFace = new DcelFace();
          var backFace = new DcelFace();
          // Front loop: edge01 → edge12 → edge20, visiting vertices 0, 1, 2. Back loop: edge10 →
          // edge02 → edge21, visiting 1, 0, 2. Each half-edge's twin sits on the opposite face.
          edge01.Next = edge12;
          edge01.Previous = edge20;
          edge10.Next = edge02;
          edge10.Previous = edge21;
          vertex2.Edge = edge20;
          edge12.Origin = vertex1;
          edge21.Origin = vertex2;
          edge20.Origin = vertex2;
          edge02.Origin = vertex0;
          edge12.Twin = edge21;
          edge21.Twin = edge12;
          edge20.Twin = edge02;
          edge02.Twin = edge20;
          edge12.Previous = edge01;
          edge21.Previous = edge02;
          edge20.Previous = edge12;
          edge02.Previous = edge10;
          edge12.Next = edge20;
          edge21.Next = edge10;
          edge20.Next = edge01;
          edge02.Next = edge21;
          frontFace.Boundary = edge01;
          backFace.Boundary = edge21;
          edge01.Face = edge12.Face = edge20.Face = frontFace;
          edge21.Face = edge10.Face = edge02.Face = backFace;
          this._faces.Add(frontFace);
          this._faces.Add(backFace);
          this._mesh.Dirty = true;
          return;
      }
    }

    /// <summary>
    /// Grows the two-faced polygon. A point off its plane raises a pyramid over whichever face it
    /// lies in front of; an in-plane point extends the polygon outline on both faces at once.
    /// </summary>
    private void AddPointToPlanarHull(
      Vector3F point)
    {
      var face = this._mesh.Vertex.Edge.Face;
      var backFace = face.Boundary.Twin.Face;
      // Outside the front face means in front of it, so the pyramid is raised on the front face.
      // Inside means behind it, so the pyramid goes on the back face, which points the other way.
      if (!this._isPlanar)
      {
        var position = DcelMesh.GetPointPosition(
          point, 
          face);
        if (position == PointPosition.Outside)
        {
          this.AddPointAboveFace(
            face, 
            point);
          return;
        }
        else if (position == PointPosition.Inside)
        {
          this.AddPointAboveFace(
            backFace, 
            point);
          return;
        }
      }

      // Reached for in-plane points or once the hull is already flat. From here every later point
      // is merged in 2D.
      this._isPlanar = true;
      var normal = face.Normal / face.
        Normal.Length;
      var edge = this._mesh.Vertex.Edge;
      DcelEdge outsideEdge = null;
      // Walks the front loop from the entry edge to find any edge the point lies beyond, counting
      // positions past either end of an edge's line. If none is found, the point is inside the
      // polygon and nothing changes.
      do
      {
        var edgePosition = DcelMesh.GetPointPosition(
          point, 
          edge, 
          normal);
        if (edgePosition == PointPosition.Outside || 
          edgePosition == PointPosition.BeforeStart || 
          edgePosition == PointPosition.AfterEnd)
        {
          outsideEdge = edge;
          break;
        }

        edge = edge.Next;
      }
      while (edge != this._mesh.Vertex.Edge);

      if (outsideEdge == null)
      {
        return;
      }

      DcelVertex firstVertex = null;
      DcelVertex lastVertex = null;
      // Walks forward from the outside edge to the first edge the point is inside of. That edge's
      // start is where the new outline rejoins the old one.
      edge = outsideEdge.Next;
      do
      {
        var nextPosition = DcelMesh.GetPointPosition(
          point, 
          edge, 
          normal);
        if (nextPosition == PointPosition.Inside)
        {
          lastVertex = edge.Origin;
          break;
        }

        edge = edge.Next;
      }
      while (edge != outsideEdge.Next);

      if (lastVertex == null)
      {
        return;
      }

      // Walks backward to the last edge the point is inside of. Its end is where the new outline
      // leaves the old one. Edges between firstVertex and lastVertex are dropped from both loops.
      edge = outsideEdge.Previous;
      do
      {
        var previousPosition = DcelMesh.GetPointPosition(
          point, 
          edge, 
          normal);
        if (previousPosition == PointPosition.Inside)
        {
          firstVertex = edge.Next.Origin;
          break;
        }

        edge = edge.Previous;
      }
      while (edge != outsideEdge.Previous);

      if (firstVertex == null)
      {
        return;
      }

      var faceEdge = firstVertex.Edge;
      if (faceEdge.Face != face)
      {
        faceEdge = firstVertex.Edge.Previous.Twin;
      }

      // Splices firstVertex → newVertex → lastVertex into the front loop, and the reverse pair
      // into the back loop.
      var newVertex = new DcelVertex(
        point, 
        null);
      newVertex.Edge = new DcelEdge();
      var edgeIn = new DcelEdge();
      var edgeInTwin = new DcelEdge();
      var edgeOut = newVertex.Edge;
      var edgeOutTwin = new DcelEdge();
      edgeIn.Origin = firstVertex;
      edgeIn.Face = face;
      edgeIn.Next = edgeOut;
      edgeIn.Twin = edgeInTwin;
      edgeInTwin.Origin = newVertex;
      edgeInTwin.Face = backFace;
      edgeInTwin.Previous = edgeOutTwin;
      edgeInTwin.Twin = edgeIn;
      edgeOut.Origin = newVertex;
      edgeOut.Face = face;
      edgeOut.Previous = edgeIn;
      edgeOut.Twin = edgeOutTwin;
      edgeOutTwin.Origin = lastVertex;
      edgeOutTwin.Face = backFace;
      edgeOutTwin.Next = edgeInTwin;
      edgeOutTwin.Twin = edgeOut;
      // firstVertex.Edge may lie on either face. Either way this picks the front-face edge that
      // ends at firstVertex.
      edgeIn.Previous = (
        firstVertex.Edge.Face == face) ? 
        firstVertex.Edge.Previous : 
        firstVertex.Edge.Twin;
      // Likewise picks the front-face edge leaving lastVertex, whichever face lastVertex.Edge is
      // on.
      edgeOut.Next = (
        lastVertex.Edge.Face == face) ? 
        lastVertex.Edge : 
        lastVertex.Edge.Twin.Next;
      edgeInTwin.Next = edgeIn.Previous.Twin;
      edgeOutTwin.Previous = edgeOut.Next.Twin;
      // edge is the inside edge found by the backward walk. It survives the splice, so it is a
      // valid boundary for both faces.
      face.Boundary = edge;
      backFace.Boundary = edge.Twin;
      firstVertex.Edge = edgeIn;
      lastVertex.Edge = edgeOut.Next;
      edgeIn.Previous.Next = edgeIn;
      edgeInTwin.Next.Previous = edgeInTwin;
      edgeOut.Next.Previous = edgeOut;
      edgeOutTwin.Previous.Next = edgeOutTwin;
      // The entry vertex must stay on the outline, because later walks start from
      // _mesh.Vertex.Edge.
      this._mesh.Vertex = firstVertex;
      this._mesh.Dirty = true;
    }

    /// <summary>
    /// Replaces one face of the polygon with a fan of triangles to the apex. Each boundary edge
    /// keeps its position, gets a new face, and gets new Next (to the apex) and Previous (from the
    /// apex) edges.
    /// </summary>
    private void AddPointAboveFace(
      DcelFace face, 
      Vector3F point)
    {
      this._faces.Remove(
        face);
      var apex = new DcelVertex(
        point, 
        null);
      var edge = face.Boundary;
      DcelEdge previousEdge = null;
      do
      {
        var newFace = new DcelFace();
        newFace.Boundary = edge;
        edge.Face = newFace;
        this._faces.Add(newFace);
        edge.Next = new DcelEdge();
        edge.Previous = new DcelEdge();
        edge.Next.Face = newFace;
        edge.Next.Origin = edge.Twin.Origin;
        edge.Next.Previous = edge;
        edge.Next.Next = edge.Previous;
        edge.Previous.Face = newFace;
        edge.Previous.Origin = apex;
        edge.Previous.Previous = edge.Next;
        edge.Previous.Next = edge;
        // Pairs this triangle's incoming side with the previous triangle's outgoing side; the
        // first triangle is paired after the loop.
        if (previousEdge != null)
        {
          previousEdge.Next.Twin = edge.Previous;
          edge.Previous.Twin = previousEdge.Next;
        }

        previousEdge = edge;
        // Steps to the next boundary edge of the old face by going through the opposite face,
        // whose links are still intact. The loop ends on returning to the first edge, which now
        // belongs to a new face.
        edge = edge.Twin.Previous.Twin;
      }
      while (edge.Face == face);

      previousEdge.Next.Twin = edge.Previous;
      edge.Previous.Twin = previousEdge.Next;
      apex.Edge = edge.Previous;
      this._mesh.Dirty = true;
      this._state = BuildState.Volume;
    }

    /// <summary>
    /// Adds a point to a closed hull. Returns false if no face sees it. Otherwise it removes every
    /// face the point can see and fills the hole with a fan of triangles to the point. Faces are
    /// assumed to be triangles.
    /// </summary>
    private bool AddPointToPolyhedron(
      Vector3F point)
    {
      DcelFace face = null;
      foreach (var candidate in this._faces)
      {
        if (DcelMesh.GetPointPosition(
          point, 
          candidate) == PointPosition.Outside)
        {
          face = candidate;
          break;
        }
      }

      if (face == null)
      {
        return false;
      }

      // Flood fill from the first visible face. Visible neighbors are marked with Tag 1 and
      // dropped from _faces. Edges whose neighbor is not visible are horizon edges and are also
      // tagged 1.
      this._taggedEdges.Clear();
      var stack = new Stack<DcelFace>();
      stack.Push(face);
      face.Tag = 1;
      this._faces.Remove(
        face);
      var minDistance = double.PositiveInfinity;
      DcelEdge horizonStart = null;
      while (stack.Count > 0)
      {
        face = stack.Pop();
        var edges = new DcelEdge[3];
        edges[0] = face.Boundary;
        edges[1] = edges[0].Next;
        edges[2] = edges[1].Next;
        for (var edgeIndex = 0; edgeIndex < 3; edgeIndex++)
        {
          var neighbor = edges[edgeIndex].Twin.Face;
          if (neighbor != null)
          {
            var neighborPosition = DcelMesh.GetPointPosition(
              point, 
              neighbor, 
              out float distance);
            // Anything not strictly Inside counts as visible, so faces coplanar with the point are
            // removed as well.
            if (neighborPosition != PointPosition.Inside)
            {
              if (neighbor.Tag != 1)
              {
                this._faces.Remove(neighbor);
                stack.Push(neighbor);
                neighbor.Tag = 1;
              }
            }
            else
            {
              // Of all horizon edges, the one whose hidden neighbor reports the smallest distance
              // becomes the start of the horizon walk.
              if (minDistance > distance)
              {
                horizonStart = edges[edgeIndex];
                minDistance = distance;
              }

              edges[edgeIndex].Tag = 1;
              this._taggedEdges.Add(edges[edgeIndex]);
            }
          }
        }
      }

      // A visible face with no hidden neighbor means the tags or links are broken, so the build
      // fails.
      if (horizonStart == null)
      {
        throw new GeometryException(
          ErrorMessages.
          GetString(18125));
      }

      DcelVertex apex = new DcelVertex(
        point, 
        null);
      var edge = horizonStart;
      DcelEdge previousEdge = null;
      do
      {
        // Tag 2 marks horizon edges already turned into a triangle. Reaching one again ends the
        // loop.
        edge.Tag = 2;
        // Horizon vertices may have pointed at edges of removed faces, so each is re-pointed at
        // its surviving horizon edge.
        edge.Origin.Edge = edge;
        var newFace = new DcelFace();
        newFace.Boundary = edge;
        edge.Face = newFace;
        this._faces.Add(newFace);
        edge.Next = new DcelEdge();
        edge.Previous = new DcelEdge();
        this._taggedEdges.Add(edge.Next);
        this._taggedEdges.Add(edge.Previous);
        edge.Next.Face = newFace;
        edge.Next.Origin = edge.Twin.Origin;
        edge.Next.Previous = edge;
        edge.Next.Next = edge.Previous;
        edge.Next.Tag = 2;
        edge.Previous.Face = newFace;
        edge.Previous.Origin = apex;
        edge.Previous.Previous = edge.Next;
        edge.Previous.Next = edge;
        edge.Previous.Tag = 2;
        if (previousEdge != null)
        {
          previousEdge.Next.Twin = edge.Previous;
          edge.Previous.Twin = previousEdge.Next;
        }

        previousEdge = edge;
        // Moves to the end vertex of the current edge, then rotates around that vertex
        // (edge.Previous.Twin) past untagged interior edges until the next tagged horizon edge is
        // found.
        edge = edge.Twin.Previous.Twin;
        var steps = 0;
        while (edge.Tag == 0)
        {
          edge = edge.Previous.Twin;
          steps++;
          // A rotation of 100 steps means the links no longer close around the vertex, so the
          // build fails instead of looping forever.
          if (steps == 100)
          {
            throw new GeometryException(
              ErrorMessages.
              GetString(
              18125));
          }
        }
      }
      while (edge.Tag == 1);

      // Closes the fan by pairing the last triangle's side with the first triangle's side.
      previousEdge.Next.Twin = edge.Previous;
      edge.Previous.Twin = previousEdge.Next;
      apex.Edge = horizonStart.Previous;
      this._mesh.Vertex = horizonStart.Origin;
      // Tags are reset so the next call starts with every edge at 0.
      foreach (var taggedEdge in this._taggedEdges)
      {
        taggedEdge.Tag = 0;
      }

      this._mesh.Dirty = true;
      return true;
    }

    /// <summary>
    /// Scores each plane by the share of the mesh's signed extent that lies beyond it: max / (max −
    /// min), with both bounds starting at 0. Returns -1 when no plane has a vertex beyond it.
    /// </summary>
    private static int GetIndexOfBestPlane(
      List<Plane> planes, 
      DcelMesh mesh)
    {
      float bestRatio = 0.0f;
      var bestIndex = -1;
      for (int i = 0; i < planes.Count; i++)
      {
        var plane = planes[i];
        float minDistance = 0.0f;
        float maxDistance = 0.0f;
        foreach (var vertex in mesh.Vertices)
        {
          float distance = Vector3F.Dot(vertex.Position, plane.Normal) - plane.DistanceFromOrigin;
          minDistance = Math.Min(distance, minDistance);
          maxDistance = Math.Max(distance, maxDistance);
        }

        float range = maxDistance - minDistance;
        // For example, vertices from −6 to 2 give 2 / 8 = 0.25. A range of 0 gives 0/0, which is
        // NaN, and NaN never beats bestRatio.
        float ratio = maxDistance / range;
        if (ratio > bestRatio)
        {
          bestRatio = ratio;
          bestIndex = i;
        }
      }

      return bestIndex;
    }

    /// <summary>
    /// Squared perpendicular distance: the offset from the line's point, minus its projection onto
    /// the line direction.
    /// </summary>
    private static float GetDistanceSquared(
      Line line, 
      Vector3F point)
    {
      var offset = point - 
        line.PointOnLine;
      return (offset - Vector3F.ProjectTo(offset, 
        line.Direction)).LengthSquared;
    }
    
    /// <summary>
    /// Repairs zero-area triangles, which have a zero-length normal, through their longest edge. If
    /// the neighbor across that edge is also degenerate, both faces are removed; otherwise the
    /// shared edge is flipped. Faces with no neighbor are left alone.
    /// </summary>
    internal void RemoveDegenerateFaces()
    {
      for (var i = 0; i < 
        this._faces.Count; i++)
      {
        var face = this._faces[i];
        var normal = face.Normal;
        if (Numeric.IsZero(normal.Length))
        {
          var edge = face.Boundary;
          var longestEdge = edge;
          var maxLength = longestEdge.Length;
          edge = edge.Next;
          var length = edge.Length;
          if (maxLength < length)
          {
            longestEdge = edge;
            maxLength = length;
          }

          edge = edge.Next;
          length = edge.Length;
          if (maxLength < length)
          {
            longestEdge = edge;
            maxLength = length;
          }

          var next = longestEdge.Next;
          var previous = next.Next;
          var neighbor = longestEdge.Twin.Face;
          var twinNext = longestEdge.Twin.Next;
          var twinPrevious = twinNext.Next;
          if (neighbor != null)
          {
            // Both faces are removed, and the outer edges on each side become twins of each other.
            // The loop then rewrites the origin of every edge leaving twinPrevious's start to
            // previous's start, merging those two vertices.
            if (Numeric.IsZero(neighbor.Normal.
              Length))
            {
              this._faces.Remove(face);
              this._faces.Remove(neighbor);
              // These vertices may point at edges of the removed faces, so they are re-pointed at
              // surviving edges first.
              longestEdge.Origin.Edge = previous.Twin;
              next.Origin.Edge = twinPrevious.Twin;
              previous.Origin.Edge = next.Twin;
              next.Twin.Twin = twinPrevious.Twin;
              twinPrevious.Twin.Twin = next.Twin;
              previous.Twin.Twin = twinNext.Twin;
              twinNext.Twin.Twin = previous.Twin;
              edge = twinPrevious;
              while (edge.Origin != previous.Origin)
              {
                edge.Origin = previous.Origin;
                edge = edge.Previous.Twin;
              }
            }
            else
            {
              // Edge flip in the quad a, b, c, d, where longestEdge is a→b, next is b→c, previous
              // is c→a, twinNext is a→d, and twinPrevious is d→b. Afterwards longestEdge runs d→c,
              // with face loop d→c→a and neighbor loop c→d→b.
              twinNext.Origin.Edge = twinNext;
              next.Origin.Edge = next;
              longestEdge.Origin = twinPrevious.Origin;
              longestEdge.Twin.Origin = previous.Origin;
              face.Boundary = longestEdge;
              previous.Face = face;
              twinNext.Face = face;
              neighbor.Boundary = longestEdge.Twin;
              longestEdge.Twin.Face = neighbor;
              next.Face = neighbor;
              twinNext.Next = longestEdge;
              longestEdge.Next = previous;
              previous.Next = twinNext;
              twinNext.Previous = previous;
              previous.Previous = longestEdge;
              longestEdge.Previous = twinNext;
              twinPrevious.Next = next;
              next.Next = longestEdge.Twin;
              longestEdge.Twin.Next = twinPrevious;
              twinPrevious.Previous = longestEdge.Twin;
              longestEdge.Twin.Previous = next;
              next.Previous = twinPrevious;
            }

            // After any change the scan restarts from index 0, because _faces and neighboring
            // faces have been altered.
            i = -1;
          }
        }
      }
    }
  }
}
