namespace Tests
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using App.ConvexHull;
  using DigitalRune.Geometry.Meshes;
  using DigitalRune.Mathematics.Algebra;
  using Xunit;

  public class ConvexHullTests
  {
    private static List<Vector3F> Points(params float[] coordinates)
    {
      var points = new List<Vector3F>();
      for (int i = 0; i < coordinates.Length; i += 3)
      {
        points.Add(new Vector3F(coordinates[i], coordinates[i + 1], coordinates[i + 2]));
      }

      return points;
    }

    private static DcelMesh Build(List<Vector3F> points, int vertexLimit = int.MaxValue, float skinWidth = 0)
    {
      return new ConvexHullBuilder(vertexLimit, skinWidth).CreateConvexHull(points);
    }

    /// <summary>The largest distance of a point in front of a face plane of the mesh.</summary>
    private static float Outside(DcelMesh mesh, List<Vector3F> points)
    {
      float worst = float.MinValue;
      foreach (var face in mesh.Faces)
      {
        foreach (var point in points)
        {
          DcelMesh.GetPointPosition(point, face, out float distance);
          worst = Math.Max(worst, distance);
        }
      }

      return worst;
    }

    private static readonly List<Vector3F> Cube = Points(0, 0, 0, 1, 0, 0, 0, 1, 0, 1, 1, 0, 0, 0, 1, 1, 0, 1, 0, 1, 1, 1, 1, 1, 0.5f, 0.5f, 0.5f, 0.2f, 0.3f, 0.4f);

    [Fact]
    public void CubeCloudGivesClosedHullOfItsCorners()
    {
      var mesh = Build(Cube);
      Assert.Equal(8, mesh.Vertices.Count);
      Assert.Equal(12, mesh.Faces.Count);
      Assert.True(Outside(mesh, Cube) < 1e-5f);
      Assert.All(mesh.Faces.SelectMany(f => new[] { f.Boundary, f.Boundary.Next, f.Boundary.Next.Next }), e => Assert.Same(e, e.Twin.Twin));
    }

    [Fact]
    public void DegenerateCloudsGivePolygonSegmentPointOrNothing()
    {
      var planar = Build(Points(0, 0, 0, 1, 0, 0, 0, 1, 0, 1, 1, 0, 0.5f, 0.5f, 0, 2, 0.5f, 0));
      Assert.Equal(5, planar.Vertices.Count);
      Assert.Equal(2, planar.Faces.Count);
      var segment = Build(Points(0, 0, 0, 1, 1, 1, 2, 2, 2, -1, -1, -1, 0.5f, 0.5f, 0.5f));
      Assert.Equal(2, segment.Vertices.Count);
      Assert.Empty(segment.Faces);
      Assert.Contains(segment.Vertices, v => v.Position.X == 2);
      Assert.Contains(segment.Vertices, v => v.Position.X == -1);
      Assert.Single(Build(Points(3, 4, 5, 3, 4, 5)).Vertices);
      Assert.Null(Build(new List<Vector3F>()));
    }

    [Fact]
    public void SkinWidthCutsTheBoxWithPushedOutPlanes()
    {
      var tetrahedron = Points(0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1);
      Assert.Equal(4, Build(tetrahedron).Vertices.Count);
      var mesh = Build(tetrahedron, skinWidth: 0.1f);
      Assert.Equal(10, mesh.Vertices.Count);
      Assert.Equal(7, mesh.Faces.Count);
      Assert.True(Outside(mesh, tetrahedron) < 1e-5f);
      Assert.Contains(mesh.Vertices, v => Vector3F.AreNumericallyEqual(v.Position, new Vector3F(1, 0.17320514f, 0)));
    }

    [Fact]
    public void VertexLimitStopsTheCutting()
    {
      var random = new Random(1);
      var sphere = new List<Vector3F>();
      for (int i = 0; i < 200; i++)
      {
        var point = new Vector3F((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f);
        point.TryNormalize();
        sphere.Add(point);
      }

      Assert.Equal(200, Build(sphere).Vertices.Count);
      var coarse = Build(sphere, vertexLimit: 20);
      Assert.InRange(coarse.Vertices.Count, 20, 30);
      Assert.True(Outside(coarse, sphere) < 1e-4f);
    }

    [Fact]
    public void ZeroAreaTrianglesAreRemoved()
    {
      // Points on lines through earlier points: the incremental build leaves two zero-area
      // triangles here, which RemoveDegenerateFaces flips away.
      var cloud = Points(0.5918608f, 1.6280004f, 2.3704638f, 0.4342703f, 0.68705654f, 0.8455646f, 1.5230237f, 2.4589612f, 2.9283476f, 0.22401841f, 2.2320707f, 0.38377357f, 0.659621f, 1.0538063f, 1.2766601f, 0.7087557f, 0.6374436f, 0.4835152f, 0.7735706f, 0.62572837f, 0.39802355f, 0.72247404f, 0.63496405f, 0.4654205f, 1.5230237f, 2.4589612f, 2.9283476f);
      var mesh = Build(cloud);
      Assert.All(mesh.Faces, f => Assert.True(f.Normal.Length > 1e-4f));
      Assert.Equal(7, mesh.Vertices.Count);
      Assert.Equal(10, mesh.Faces.Count);
      Assert.True(Outside(mesh, cloud) < 1e-5f);
    }

    [Fact]
    public void StartPrintsCountsOrThatThereIsNoHull()
    {
      var file = Path.GetTempFileName();
      var output = new StringWriter();
      var console = Console.Out;
      Console.SetOut(output);
      try
      {
        var main = typeof(ConvexHullBuilder).Assembly.EntryPoint;
        File.WriteAllText(file, "0 0 0\n1 0 0\n0 1 0\n0 0 1\n");
        main.Invoke(null, new object[] { new[] { file } });
        File.WriteAllText(file, "");
        main.Invoke(null, new object[] { new[] { file } });
      }
      finally
      {
        Console.SetOut(console);
        File.Delete(file);
      }

      var lines = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
      Assert.Equal("4 vertices, 4 faces", lines[0]);
      Assert.Equal(4, lines.Count(l => l.StartsWith("f ")));
      Assert.StartsWith("No hull", lines.Last());
    }
  }
}
