/*
 * Reads coordinate triples from the file named first, builds their convex hull with
 * ConvexHullBuilder, and prints the counts, one "v x y z" line per vertex and one "f" line per
 * face. Face lines give zero-based positions in the printed Vertices list. Input and output both
 * use the invariant culture.
 */
namespace App.ConvexHull
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.IO;
  using DigitalRune.Mathematics.Algebra;

  /// <summary>
  /// Reads a point file (one "x y z" a line) and prints its hull. Arguments: the file, then an
  /// optional vertex limit and skin width.
  /// </summary>
  internal static class Program
  {
    private static void Main(string[] args)
    {
      var culture = CultureInfo.InvariantCulture;
      var points = new List<Vector3F>();
      foreach (var line in File.ReadAllLines(args[0]))
      {
        // A null separator splits on any whitespace. Lines without exactly three fields are
        // skipped, but a field that is not a number throws.
        var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 3)
        {
          points.Add(new Vector3F(float.Parse(parts[0], culture), float.Parse(parts[1], culture), float.Parse(parts[2], culture)));
        }
      }

      // Missing arguments default to int.MaxValue for the limit and zero for the skin width.
      int vertexLimit = args.Length > 1 ? int.Parse(args[1], culture) : int.MaxValue;
      float skinWidth = args.Length > 2 ? float.Parse(args[2], culture) : 0;
      var mesh = new ConvexHullBuilder(vertexLimit, skinWidth).CreateConvexHull(points);
      if (mesh == null)
      {
        Console.WriteLine("No hull: the file holds no point.");
        return;
      }

      var vertices = mesh.Vertices;
      Console.WriteLine("{0} vertices, {1} faces", vertices.Count, mesh.Faces.Count);
      foreach (var vertex in vertices)
      {
        Console.WriteLine(string.Format(culture, "v {0} {1} {2}", vertex.Position.X, vertex.Position.Y, vertex.Position.Z));
      }

      foreach (var face in mesh.Faces)
      {
        var line = "f";
        // Follows Next around the boundary cycle until it comes back to its start.
        var edge = face.Boundary;
        do
        {
          line += " " + vertices.IndexOf(edge.Origin);
          edge = edge.Next;
        }
        while (edge != face.Boundary);
        Console.WriteLine(line);
      }
    }
  }
}
