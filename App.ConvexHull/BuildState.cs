namespace App.ConvexHull
{
  /// <summary>
  /// The shape of the hull built so far.
  /// </summary>
  internal enum BuildState
  {
    Empty,
    OnePoint,
    Segment,
    Planar,
    Volume,
  }
}
