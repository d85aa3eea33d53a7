// Stand-in for the DigitalRune mathematics library that ConvexHullBuilder imports: only the members it calls.
namespace DigitalRune.Mathematics
{
  using System;

  public static class Numeric
  {
    public const float EpsilonF = 1e-5f;

    public static bool IsZero(float value)
    {
      return Math.Abs(value) <= EpsilonF;
    }

    public static bool AreEqual(float value1, float value2)
    {
      return IsZero(value1 - value2);
    }
  }
}

namespace DigitalRune.Mathematics.Algebra
{
  using System;

  public struct Vector3F
  {
    public float X;
    public float Y;
    public float Z;

    public Vector3F(float x, float y, float z)
    {
      this.X = x;
      this.Y = y;
      this.Z = z;
    }

    public float LengthSquared
    {
      get { return this.X * this.X + this.Y * this.Y + this.Z * this.Z; }
    }

    public float Length
    {
      get { return (float)Math.Sqrt(this.LengthSquared); }
    }

    public static Vector3F operator +(Vector3F a, Vector3F b) => new Vector3F(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static Vector3F operator -(Vector3F a, Vector3F b) => new Vector3F(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static Vector3F operator *(Vector3F a, float s) => new Vector3F(a.X * s, a.Y * s, a.Z * s);

    public static Vector3F operator /(Vector3F a, float s) => new Vector3F(a.X / s, a.Y / s, a.Z / s);

    /// <summary>Scales this vector to length 1; returns false and leaves it as it is when its length is zero.</summary>
    public bool TryNormalize()
    {
      float length = this.Length;
      if (Numeric.IsZero(length))
      {
        return false;
      }

      this = this / length;
      return true;
    }

    public static float Dot(Vector3F a, Vector3F b)
    {
      return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    }

    /// <summary>
    /// Cross is internal in this stub, unlike DigitalRune, where it is public.
    /// </summary>
    internal static Vector3F Cross(Vector3F a, Vector3F b)
    {
      return new Vector3F(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    }

    public static bool AreNumericallyEqual(Vector3F a, Vector3F b)
    {
      return AreNumericallyEqual(a, b, Numeric.EpsilonF);
    }

    public static bool AreNumericallyEqual(Vector3F a, Vector3F b, float epsilon)
    {
      return Math.Abs(a.X - b.X) <= epsilon && Math.Abs(a.Y - b.Y) <= epsilon && Math.Abs(a.Z - b.Z) <= epsilon;
    }

    /// <summary>The part of vector that runs along direction.</summary>
    public static Vector3F ProjectTo(Vector3F vector, Vector3F direction)
    {
      float lengthSquared = direction.LengthSquared;
      return lengthSquared == 0 ? new Vector3F() : direction * (Dot(vector, direction) / lengthSquared);
    }
  }
}
