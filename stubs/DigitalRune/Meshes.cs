// Stand-in for the DigitalRune half-edge mesh (DCEL) that ConvexHullBuilder imports: only the members it calls.
namespace DigitalRune.Geometry.Meshes
{
  using System;
  using System.Collections.Generic;
  using DigitalRune.Geometry.Shapes;
  using DigitalRune.Mathematics;
  using DigitalRune.Mathematics.Algebra;

  public enum PointPosition
  {
    Inside,
    Outside,
    OnPlane,
    BeforeStart,
    AfterEnd,
    OnSegment,
  }

  public class DcelVertex
  {
    public Vector3F Position;
    public DcelEdge Edge;

    public DcelVertex(Vector3F position, DcelEdge edge)
    {
      this.Position = position;
      this.Edge = edge;
    }
  }

  public class DcelEdge
  {
    public DcelVertex Origin;
    public DcelEdge Twin;
    public DcelEdge Next;
    public DcelEdge Previous;
    public DcelFace Face;
    public int Tag;

    public float Length
    {
      get { return (this.Twin.Origin.Position - this.Origin.Position).Length; }
    }
  }

  public class DcelFace
  {
    public DcelEdge Boundary;
    public int Tag;

    /// <summary>Twice the area times the unit normal of the counter-clockwise boundary: not normalised, zero for no area.</summary>
    public Vector3F Normal
    {
      get
      {
        var origin = this.Boundary.Origin.Position;
        var normal = new Vector3F();
        for (var edge = this.Boundary.Next; edge.Next != this.Boundary; edge = edge.Next)
        {
          normal = normal + Vector3F.Cross(edge.Origin.Position - origin, edge.Next.Origin.Position - origin);
        }

        return normal;
      }
    }
  }

  public class DcelMesh
  {
    private List<DcelVertex> _vertices;
    private List<DcelFace> _faces;

    public DcelVertex Vertex;

    /// <summary>Set after a change of the mesh, so that Vertices and Faces are collected again.</summary>
    public bool Dirty;

    public List<DcelVertex> Vertices
    {
      get
      {
        this.Collect();
        return this._vertices;
      }
    }

    public List<DcelFace> Faces
    {
      get
      {
        this.Collect();
        return this._faces;
      }
    }

    /// <summary>Walks every edge that can be reached from Vertex.</summary>
    private void Collect()
    {
      if (this._vertices != null && !this.Dirty)
      {
        return;
      }

      this._vertices = new List<DcelVertex>();
      this._faces = new List<DcelFace>();
      if (this.Vertex != null)
      {
        this._vertices.Add(this.Vertex);
        var vertices = new HashSet<DcelVertex> { this.Vertex };
        var faces = new HashSet<DcelFace>();
        var edges = new HashSet<DcelEdge>();
        var stack = new Stack<DcelEdge>();
        stack.Push(this.Vertex.Edge);
        while (stack.Count > 0)
        {
          var edge = stack.Pop();
          if (edge == null || !edges.Add(edge))
          {
            continue;
          }

          if (vertices.Add(edge.Origin))
          {
            this._vertices.Add(edge.Origin);
          }

          if (edge.Face != null && faces.Add(edge.Face))
          {
            this._faces.Add(edge.Face);
          }

          stack.Push(edge.Twin);
          stack.Push(edge.Next);
          stack.Push(edge.Previous);
        }
      }

      this.Dirty = false;
    }

    /// <summary>A closed cube with corners at -1 and +1.</summary>
    public static DcelMesh CreateCube()
    {
      var corners = new List<Vector3F>();
      for (int i = 0; i < 8; i++)
      {
        corners.Add(new Vector3F((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
      }

      int[][] faces = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
      var polygons = new List<List<Vector3F>>();
      foreach (var face in faces)
      {
        polygons.Add(new List<Vector3F> { corners[face[0]], corners[face[1]], corners[face[2]], corners[face[3]] });
      }

      var mesh = new DcelMesh();
      mesh.Build(polygons);
      return mesh;
    }

    /// <summary>Cuts a closed convex mesh: the part in front of the plane goes, and a new face closes the cut.</summary>
    public void CutConvex(Plane plane)
    {
      float epsilon = Numeric.EpsilonF * (1 + Math.Abs(plane.DistanceFromOrigin));
      var polygons = new List<List<Vector3F>>();
      var cap = new List<Vector3F>();
      bool isCut = false;
      foreach (var face in this.Faces)
      {
        var polygon = new List<Vector3F>();
        var edge = face.Boundary;
        do
        {
          var start = edge.Origin.Position;
          var end = edge.Next.Origin.Position;
          float startDistance = Vector3F.Dot(start, plane.Normal) - plane.DistanceFromOrigin;
          float endDistance = Vector3F.Dot(end, plane.Normal) - plane.DistanceFromOrigin;
          isCut |= startDistance > epsilon;
          if (startDistance <= epsilon)
          {
            polygon.Add(start);
          }

          if (Math.Abs(startDistance) <= epsilon)
          {
            cap.Add(start);
          }
          else if (Math.Abs(endDistance) > epsilon && (startDistance > 0) != (endDistance > 0))
          {
            var crossing = start + (end - start) * (startDistance / (startDistance - endDistance));
            polygon.Add(crossing);
            cap.Add(crossing);
          }

          edge = edge.Next;
        }
        while (edge != face.Boundary);
        polygons.Add(polygon);
      }

      if (!isCut)
      {
        return;
      }

      // The cap's corners are sorted by angle around their center, counter-clockwise seen from the
      // plane's normal, which points out of the remaining part.
      var center = new Vector3F();
      foreach (var point in cap)
      {
        center = center + point / cap.Count;
      }

      var axisU = cap.Count > 0 ? cap[0] - center : new Vector3F();
      var axisV = Vector3F.Cross(plane.Normal, axisU);
      cap.Sort((a, b) => Angle(a - center, axisU, axisV).CompareTo(Angle(b - center, axisU, axisV)));
      polygons.Add(cap);
      this.Build(polygons);
    }

    private static double Angle(Vector3F offset, Vector3F axisU, Vector3F axisV)
    {
      return Math.Atan2(Vector3F.Dot(offset, axisV), Vector3F.Dot(offset, axisU));
    }

    /// <summary>Makes the mesh anew from counter-clockwise polygons, joining equal corners and twin edges.</summary>
    private void Build(List<List<Vector3F>> polygons)
    {
      var vertices = new List<DcelVertex>();
      var edges = new Dictionary<(DcelVertex, DcelVertex), DcelEdge>();
      foreach (var polygon in polygons)
      {
        var corners = new List<DcelVertex>();
        foreach (var position in polygon)
        {
          var vertex = vertices.Find(v => Vector3F.AreNumericallyEqual(v.Position, position, Numeric.EpsilonF * (1 + position.Length)));
          if (vertex == null)
          {
            vertex = new DcelVertex(position, null);
            vertices.Add(vertex);
          }

          if (!corners.Contains(vertex))
          {
            corners.Add(vertex);
          }
        }

        if (corners.Count < 3)
        {
          continue;
        }

        var face = new DcelFace();
        DcelEdge previous = null;
        for (int i = 0; i < corners.Count; i++)
        {
          var edge = new DcelEdge { Origin = corners[i], Face = face, Previous = previous };
          var end = corners[(i + 1) % corners.Count];
          edges[(corners[i], end)] = edge;
          if (edges.TryGetValue((end, corners[i]), out var twin))
          {
            edge.Twin = twin;
            twin.Twin = edge;
          }

          if (previous != null)
          {
            previous.Next = edge;
          }

          corners[i].Edge = edge;
          face.Boundary = face.Boundary ?? edge;
          previous = edge;
        }

        previous.Next = face.Boundary;
        face.Boundary.Previous = previous;
      }

      this.Vertex = vertices.Find(v => v.Edge != null);
      this.Dirty = true;
    }

    /// <summary>A point against the line of an edge: before its start, after its end, on it, or Outside the line.</summary>
    public static PointPosition GetPointPosition(Vector3F point, DcelEdge edge)
    {
      var start = edge.Origin.Position;
      var direction = edge.Twin.Origin.Position - start;
      var offset = point - start;
      var distance = (offset - Vector3F.ProjectTo(offset, direction)).Length;
      return distance > Numeric.EpsilonF * (1 + direction.Length) ? PointPosition.Outside : GetLinePosition(offset, direction);
    }

    private static PointPosition GetLinePosition(Vector3F offset, Vector3F direction)
    {
      float parameter = Vector3F.Dot(offset, direction) / direction.LengthSquared;
      return parameter < 0 ? PointPosition.BeforeStart : parameter > 1 ? PointPosition.AfterEnd : PointPosition.OnSegment;
    }

    /// <summary>
    /// A point against an edge of a counter-clockwise polygon with the given unit normal: Inside
    /// left of the edge, Outside right of it, or its place on the edge's line.
    /// </summary>
    public static PointPosition GetPointPosition(Vector3F point, DcelEdge edge, Vector3F normal)
    {
      var start = edge.Origin.Position;
      var direction = edge.Twin.Origin.Position - start;
      var offset = point - start;
      float side = Vector3F.Dot(normal, Vector3F.Cross(direction, offset)) / direction.Length;
      if (Math.Abs(side) <= Numeric.EpsilonF * (1 + direction.Length))
      {
        return GetLinePosition(offset, direction);
      }

      return side > 0 ? PointPosition.Inside : PointPosition.Outside;
    }

    public static PointPosition GetPointPosition(Vector3F point, DcelFace face)
    {
      return GetPointPosition(point, face, out _);
    }

    /// <summary>A point against a face's plane: Outside in front, Inside behind; distance is signed.</summary>
    public static PointPosition GetPointPosition(Vector3F point, DcelFace face, out float distance)
    {
      var normal = face.Normal;
      var length = normal.Length;
      distance = length == 0 ? 0 : Vector3F.Dot(normal, point - face.Boundary.Origin.Position) / length;
      var epsilon = Numeric.EpsilonF * (1 + face.Boundary.Length);
      return distance > epsilon ? PointPosition.Outside : distance < -epsilon ? PointPosition.Inside : PointPosition.OnPlane;
    }
  }
}
