/*
 * Tests a convex hull builder on small point clouds. Each test builds a DcelMesh with
 * ConvexHullBuilder, given a vertex limit and a skin width. It then checks vertex and face counts,
 * checks with Outside that no input point lies in front of a face plane, and checks how the
 * half-edges link up. Degenerate clouds come back as a flat polygon, a segment, a single vertex or
 * null. The last test runs the program's entry point on a point file and reads what it prints.
 */
namespace Tests
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using App.ConvexHull;
  using DigitalRune.Geometry.Meshes;
  using DigitalRune.Mathematics;
  using DigitalRune.Mathematics.Algebra;
  using Xunit;

  public class ConvexHullTests
  {
    /// <summary>
    /// Takes the coordinates as x, y, z triples: Points(1, 2, 3, 4, 5, 6) gives (1, 2, 3) and (4,
    /// 5, 6).
    /// </summary>
    private static List<Vector3F> Points(params float[] coordinates)
    {
      var points = new List<Vector3F>();
      for (int i = 0; i < coordinates.Length; i += 3)
      {
        points.Add(new Vector3F(coordinates[i], coordinates[i + 1], coordinates[i + 2]));
      }

      return points;
    }

    /// <summary>
    /// The defaults mean no vertex limit and no skin.
    /// </summary>
    private static DcelMesh Build(List<Vector3F> points, int vertexLimit = int.MaxValue, float skinWidth = 0)
    {
      return new ConvexHullBuilder(vertexLimit, skinWidth).CreateConvexHull(points);
    }

    /// <summary>The largest distance of a point in front of a face plane of the mesh.</summary>
    private static float Outside(DcelMesh mesh, List<Vector3F> points)
    {
      // A mesh with no faces leaves float.MinValue, which passes every containment check in these
      // tests.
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

    /// <summary>
    /// The eight corners of the unit cube plus two points inside it, which must not become
    /// vertices.
    /// </summary>
    private static readonly List<Vector3F> Cube = Points(0, 0, 0, 1, 0, 0, 0, 1, 0, 1, 1, 0, 0, 0, 1, 1, 0, 1, 0, 1, 1, 1, 1, 1, 0.5f, 0.5f, 0.5f, 0.2f, 0.3f, 0.4f);

    [Fact]
    public void CubeCloudGivesClosedHullOfItsCorners()
    {
      var mesh = Build(Cube);
      Assert.Equal(8, mesh.Vertices.Count);
      // Twelve faces: each square side of the cube comes back as two triangles.
      Assert.Equal(12, mesh.Faces.Count);
      Assert.True(Outside(mesh, Cube) < 1e-5f);
      // For each triangle's three edges, the twin of the twin is the edge itself, so every edge is
      // paired and the hull is closed.
      Assert.All(mesh.Faces.SelectMany(f => new[] { f.Boundary, f.Boundary.Next, f.Boundary.Next.Next }), e => Assert.Same(e, e.Twin.Twin));
      // A turned cube's corners and edge midpoints: faces that a new point lies on are replaced too.
      var turned = Points(0, -0.28637925f, 0.40986207f, -0.6293671f, 0.6370143f, 0.4450953f, 0, 0, 0, 0, -0.5727585f, 0.81972414f, 0.46242458f, 0.83441454f, 0.583023f, 0.14774103f, 1.1529217f, 0.80557066f, 0.77710813f, -0.056851115f, 1.1801995f, 0, -0.5727585f, 0.81972414f, 0.46242458f, 0.26165605f, 1.4027472f, -0.6293671f, 0.6370143f, 0.4450953f, 0.14774103f, 0.5801632f, 1.6252948f, 0.77710813f, 0.5159074f, 0.36047536f);
      Assert.True(Outside(Build(turned), turned) < 1e-5f);
    }

    [Fact]
    public void DegenerateCloudsGivePolygonSegmentPointOrNothing()
    {
      // One builder serves a flat cloud and then the cube, so a flat result must not spoil a later
      // build with the same builder.
      var builder = new ConvexHullBuilder(int.MaxValue, 0);
      // Six points on z = 0: the inner point (0.5, 0.5) is dropped, leaving the five outline
      // points including (2, 0.5), and the flat polygon is given as two faces.
      var planar = builder.CreateConvexHull(Points(0, 0, 0, 1, 0, 0, 0, 1, 0, 1, 1, 0, 0.5f, 0.5f, 0, 2, 0.5f, 0));
      Assert.Equal(5, planar.Vertices.Count);
      Assert.Equal(2, planar.Faces.Count);
      Assert.Equal(12, builder.CreateConvexHull(Cube).Faces.Count);
      // Five points on one diagonal give a segment without faces between the two extremes, at x =
      // 2 and x = -1.
      var segment = Build(Points(0, 0, 0, 1, 1, 1, 2, 2, 2, -1, -1, -1, 0.5f, 0.5f, 0.5f));
      Assert.Equal(2, segment.Vertices.Count);
      Assert.Empty(segment.Faces);
      Assert.Contains(segment.Vertices, v => v.Position.X == 2);
      Assert.Contains(segment.Vertices, v => v.Position.X == -1);
      // The same point twice gives one vertex, and no points give null rather than an empty mesh.
      Assert.Single(Build(Points(3, 4, 5, 3, 4, 5)).Vertices);
      Assert.Null(Build(new List<Vector3F>()));
    }

    [Fact]
    public void SkinWidthCutsTheBoxWithPushedOutPlanes()
    {
      var tetrahedron = Points(0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1);
      Assert.Equal(4, Build(tetrahedron).Vertices.Count);
      // With skin 0.1 the box is the points' bounds widened to -0.1..1.1. The slanted plane x + y
      // + z = 1, pushed out by 0.1, becomes x + y + z = 1 + 0.1·√3 ≈ 1.1732 and cuts off four box
      // corners. The four kept corners and six cut points give 10 vertices, the six sides and the
      // cut give 7 faces, and at x = 1.1, z = -0.1 the cut lies at y ≈ 0.1732.
      var mesh = Build(tetrahedron, skinWidth: 0.1f);
      Assert.Equal(10, mesh.Vertices.Count);
      Assert.Equal(7, mesh.Faces.Count);
      Assert.True(Outside(mesh, tetrahedron) < 1e-5f);
      Assert.Contains(mesh.Vertices, v => Vector3F.AreNumericallyEqual(v.Position, new Vector3F(1.1f, 0.17320514f, -0.1f)));
      // Every face plane cuts: each of the octahedron's eight planes takes a corner off the box.
      var octahedron = Points(1, 0, 0, -1, 0, 0, 0, 1, 0, 0, -1, 0, 0, 0, 1, 0, 0, -1);
      // The six box sides and eight cuts give the 14 faces.
      var skinned = Build(octahedron, skinWidth: 0.1f);
      Assert.Equal(14, skinned.Faces.Count);
      // Every skinned vertex lies at most about the skin width outside the hull built without
      // skin.
      Assert.True(Outside(Build(octahedron), skinned.Vertices.Select(v => v.Position).ToList()) < 0.1001f);
    }

    [Fact]
    public void VertexLimitStopsTheCutting()
    {
      // A fixed seed keeps the cloud the same on every run, and normalizing puts each point on the
      // unit sphere, so without a limit all 200 points are hull vertices.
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
      // The limit is not exact: for a limit of 20 the test accepts 20 to 30 vertices, and the
      // coarser hull must still hold every point within a looser 1e-4.
      Assert.InRange(coarse.Vertices.Count, 20, 30);
      Assert.True(Outside(coarse, sphere) < 1e-4f);
    }

    [Fact]
    public void ZeroAreaTrianglesAreRemoved()
    {
      // Two points close together: the incremental build leaves a zero-area triangle here, which
      // RemoveDegenerateFaces flips away.
      var cloud = Points(1.3f, 2.1f, 0.7f, 2.5f, 2.4f, 0.8f, 1.298f, 2.1016f, 0.7004f, 1.5f, 1.6f, 1.8f, 1.2991999f, 2.1008f, 0.6996f, 1.2f, 2.8f, 2.8f);
      var mesh = Build(cloud);
      // A face whose normal has zero length would be a zero-area triangle.
      Assert.All(mesh.Faces, f => Assert.False(Numeric.IsZero(f.Normal.Length)));
      Assert.True(Outside(mesh, cloud) < 1e-5f);
      // Here two zero-area triangles share their longest edge and are collapsed; every edge then
      // still starts where its twin ends.
      var pair = Build(Points(2.1f, 1.8f, 1, 1, 2.4f, 1.5f, 2.0988f, 1.7983999f, 1.0004f, 2.1f, 1.8f, 1.0016f, 2.098f, 1.7967999f, 1.0004f, 2.1007998f, 1.8011999f, 1.0012f));
      Assert.All(pair.Faces.SelectMany(f => new[] { f.Boundary, f.Boundary.Next, f.Boundary.Next.Next }), e => Assert.Same(e.Next.Origin, e.Twin.Origin));
    }

    [Fact]
    public void StartPrintsCountsOrThatThereIsNoHull()
    {
      // The console is swapped for a StringWriter and the temp file is refilled for each run;
      // finally puts the console back and deletes the file even when the program throws.
      var file = Path.GetTempFileName();
      var output = new StringWriter();
      var console = Console.Out;
      Console.SetOut(output);
      try
      {
        var main = typeof(ConvexHullBuilder).Assembly.EntryPoint;
        // Four tetrahedron corners, one "x y z" per line, should print "4 vertices, 4 faces" first
        // and then one line starting "f " per face; the empty file that follows must print a line
        // starting "No hull" last.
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
