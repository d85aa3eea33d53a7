// Stand-in for the DigitalRune geometry library that ConvexHullBuilder imports: only the members it calls.
namespace DigitalRune
{
  using System.Globalization;

  public static class ErrorMessages
  {
    /// <summary>The library's message texts are not here: the id alone is given, as text.</summary>
    public static string GetString(int id)
    {
      return id.ToString(CultureInfo.InvariantCulture);
    }
  }
}

namespace DigitalRune.Geometry
{
  using System;

  public class GeometryException : Exception
  {
    public GeometryException(string message)
      : base(message)
    {
    }
  }
}

namespace DigitalRune.Geometry.Shapes
{
  using System;
  using DigitalRune.Mathematics;
  using DigitalRune.Mathematics.Algebra;

  public struct Aabb
  {
    public Vector3F Minimum;
    public Vector3F Maximum;

    public Aabb(Vector3F minimum, Vector3F maximum)
    {
      this.Minimum = minimum;
      this.Maximum = maximum;
    }

    public Vector3F Center
    {
      get { return (this.Minimum + this.Maximum) / 2; }
    }

    public Vector3F Extent
    {
      get { return this.Maximum - this.Minimum; }
    }

    public void Grow(Vector3F point)
    {
      this.Minimum = new Vector3F(Math.Min(this.Minimum.X, point.X), Math.Min(this.Minimum.Y, point.Y), Math.Min(this.Minimum.Z, point.Z));
      this.Maximum = new Vector3F(Math.Max(this.Maximum.X, point.X), Math.Max(this.Maximum.Y, point.Y), Math.Max(this.Maximum.Z, point.Z));
    }
  }

  public struct Line
  {
    public Vector3F PointOnLine;
    public Vector3F Direction;

    public Line(Vector3F pointOnLine, Vector3F direction)
    {
      this.PointOnLine = pointOnLine;
      this.Direction = direction;
    }
  }

  public struct Triangle
  {
    public Vector3F Vertex0;
    public Vector3F Vertex1;
    public Vector3F Vertex2;

    public Triangle(Vector3F vertex0, Vector3F vertex1, Vector3F vertex2)
    {
      this.Vertex0 = vertex0;
      this.Vertex1 = vertex1;
      this.Vertex2 = vertex2;
    }

    /// <summary>The unit normal of the counter-clockwise triangle; zero when the triangle has no area.</summary>
    public Vector3F Normal
    {
      get
      {
        var normal = Vector3F.Cross(this.Vertex1 - this.Vertex0, this.Vertex2 - this.Vertex0);
        return normal.TryNormalize() ? normal : new Vector3F();
      }
    }
  }

  public struct Plane
  {
    public Vector3F Normal;
    public float DistanceFromOrigin;

    public Plane(Vector3F normal, float distanceFromOrigin)
    {
      this.Normal = normal;
      this.DistanceFromOrigin = distanceFromOrigin;
    }

    public Plane(Vector3F normal, Vector3F pointOnPlane)
      : this(normal, Vector3F.Dot(normal, pointOnPlane))
    {
    }
  }
}
