// Stand-in for the game engine's core (namespace Engine): plain value types and helpers, with only
// the members that the game calls. The console stands in for screen and gamepad.
namespace Engine
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using System.Xml.Linq;
    using Microsoft.Xna.Framework;

    public struct TTime
    {
        private readonly double mSeconds;

        internal TTime(double seconds)
        {
            mSeconds = seconds;
        }

        public static TTime FromMilliseconds(int milliseconds) => new TTime(milliseconds / 1000.0);

        public float FloatSeconds => (float)mSeconds;

        public int IntSeconds => (int)mSeconds;

        public bool IsPositive => mSeconds > 0;

        public static TTime operator -(TTime a, TTime b) => new TTime(a.mSeconds - b.mSeconds);

        public static TTime operator +(TTime a, TTime b) => new TTime(a.mSeconds + b.mSeconds);

        public static bool operator >=(TTime a, TTime b) => a.mSeconds >= b.mSeconds;

        public static bool operator <=(TTime a, TTime b) => a.mSeconds <= b.mSeconds;

        public void GetAsStopWatch(out int minutes, out int seconds, out int milliseconds)
        {
            int total = (int)(mSeconds * 1000);
            minutes = total / 60000;
            seconds = total / 1000 % 60;
            milliseconds = total % 1000;
        }
    }

    public struct TVector2
    {
        public float X;
        public float Y;

        public TVector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static TVector2 operator *(TVector2 v, float s) => new TVector2(v.X * s, v.Y * s);

        public Vector2 ToXnaVector2() => new Vector2(X, Y);
    }

    public struct TVector3
    {
        public float X;
        public float Y;
        public float Z;

        public TVector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public TVector3(Vector3 v) : this(v.X, v.Y, v.Z)
        {
        }

        public float Length => ToXnaVector3().Length();

        public TVector3 GetNormalized() => Length > 0 ? this * (1f / Length) : this;

        public void Normalize() => this = GetNormalized();

        public Vector3 ToXnaVector3() => new Vector3(X, Y, Z);

        public static TVector3 operator +(TVector3 a, TVector3 b) => new TVector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static TVector3 operator -(TVector3 a, TVector3 b) => new TVector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static TVector3 operator *(TVector3 v, float s) => new TVector3(v.X * s, v.Y * s, v.Z * s);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", X, Y, Z);
    }

    public struct TAngle
    {
        public enum EUnits
        {
            Degrees,
            Radians
        }

        public float Radians;

        public TAngle(float value, EUnits units)
        {
            Radians = units == EUnits.Degrees ? MathHelper.ToRadians(value) : value;
        }
    }

    /// <summary>Yaw turns about the vertical axis; a positive pitch looks down.</summary>
    public struct TAngle3
    {
        public TAngle Yaw;
        public TAngle Pitch;

        public TVector3 LookAtVector => new TVector3(
            MathF.Sin(Yaw.Radians) * MathF.Cos(Pitch.Radians), -MathF.Sin(Pitch.Radians), MathF.Cos(Yaw.Radians) * MathF.Cos(Pitch.Radians));
    }

    public static class CMath
    {
        private static Random sRandom;

        public static int Max(int a, int b) => Math.Max(a, b);

        public static float Max(float a, float b) => Math.Max(a, b);

        public static float Abs(float a) => Math.Abs(a);

        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);

        public static float Lerp(float a, float b, float amount) => a + (b - a) * amount;

        public static int GetRandomInt(int max) => sRandom.Next(max);

        /// <summary>Each game starts the same sequence, so that a run can be repeated.</summary>
        internal static void Reset() => sRandom = new Random(1);
    }

    public class CArray<T>
    {
        private readonly List<T> mItems = new List<T>();

        public int Size => mItems.Count;

        public void Add(T item) => mItems.Add(item);

        public T Get(int index) => mItems[index];

        internal void Set(int index, T item) => mItems[index] = item;

        public void RemoveAt(int index) => mItems.RemoveAt(index);
    }

    public static class CStringHelper
    {
        public static string[] SplitCommaSeparated(string text, bool trim)
        {
            if (text == null)
            {
                return null;
            }

            return text.Split(',', trim ? StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None);
        }
    }

    /// <summary>Custom properties: the attributes of a data element. A missing one reads as empty.</summary>
    public class CPropertyParser
    {
        private readonly XElement mElement;

        internal CPropertyParser(XElement element)
        {
            mElement = element;
        }

        public string GetStringProperty(string name) => (string)mElement.Attribute(name);

        public int GetIntProperty(string name) => (int?)mElement.Attribute(name) ?? 0;

        public float GetFloatProperty(string name) => (float?)mElement.Attribute(name) ?? 0f;

        public bool GetBoolProperty(string name) => (bool?)mElement.Attribute(name) ?? false;

        public string[] GetStringArrayProperty(string name) => CStringHelper.SplitCommaSeparated(GetStringProperty(name), true);

        public TVector3 GetVector3Property(string name)
        {
            float[] v = Array.ConvertAll(GetStringArrayProperty(name) ?? new[] { "0", "0", "0" }, s => float.Parse(s, CultureInfo.InvariantCulture));
            return new TVector3(v[0], v[1], v[2]);
        }
    }

    public static class CReflectionHelper
    {
        private static readonly List<Assembly> sAssemblies = new List<Assembly> { typeof(CReflectionHelper).Assembly };

        public static void AddCurrentAssembly()
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            if (!sAssemblies.Contains(assembly))
            {
                sAssemblies.Add(assembly);
            }
        }

        /// <summary>Creates the class that the data names, from the registered assemblies.</summary>
        internal static T Create<T>(string className, params object[] args)
        {
            foreach (Assembly assembly in sAssemblies)
            {
                Type type = assembly.GetType(className);
                if (type != null)
                {
                    return (T)Activator.CreateInstance(type, args);
                }
            }

            throw new TypeLoadException("Unknown class in the data: " + className);
        }
    }

    /// <summary>
    /// The platform. The game is a trial (demo) version: no purchase can be made here, and only a
    /// test's own call to MarkPurchased unlocks it.
    /// </summary>
    public static class CPlatform
    {
        public static bool IsDemoVersion { get; private set; } = true;

        public static bool IsPC => true;

        public static void ShowMarketplaceDialog(int playerIndex)
        {
            Console.WriteLine("marketplace dialog shown: not purchased");
        }

        internal static void MarkPurchased()
        {
            IsDemoVersion = false;
            Gui.API.LayerManager.ForEachOpenLayer(layer => layer.GamePurchased());
            Games.Action.CActionGame.Current?.GamePurchased();
        }

        internal static void Reset() => IsDemoVersion = true;
    }
}
