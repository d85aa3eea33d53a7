// Stand-in for the game engine's graphics and physics (namespaces Engine.Graphics, Engine.Physics):
// nothing is drawn; lights are printed when switched, and rays are cast against the level's boxes.
namespace Engine.Graphics
{
    using System;
    using Microsoft.Xna.Framework;

    public interface IParticleEmitter
    {
        float Rate { get; set; }

        TVector3 Position { get; set; }
    }

    internal class CParticleEmitter : IParticleEmitter
    {
        public float Rate { get; set; }

        public TVector3 Position { get; set; }
    }

    public interface ILight
    {
        float Radius { get; }

        bool Enabled { get; set; }

        Matrix Transform { get; set; }
    }

    /// <summary>A light of the data (Name, Radius); switching it is printed.</summary>
    internal class CLight : ILight
    {
        private readonly string mName;
        private bool mEnabled = true;

        internal CLight(string name, float radius)
        {
            mName = name;
            Radius = radius;
        }

        public float Radius { get; }

        public bool Enabled
        {
            get => mEnabled;
            set
            {
                if (mEnabled != value)
                {
                    Console.WriteLine("light {0} {1}", mName, value ? "on" : "off");
                }

                mEnabled = value;
            }
        }

        public Matrix Transform { get; set; }
    }

    public interface IModel
    {
        Matrix Transform { get; set; }

        bool Visible { get; set; }

        void ApplyTransforms();
    }

    internal class CModel : IModel
    {
        public Matrix Transform { get; set; }

        public bool Visible { get; set; } = true;

        public void ApplyTransforms()
        {
        }
    }
}

namespace Engine.Graphics.API
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Engine.Games.Action;

    public static class SceneManager
    {
        private static readonly Dictionary<string, ILight> sLights = new Dictionary<string, ILight>();

        internal static void Reset() => sLights.Clear();

        /// <summary>The data's light of that name, or null.</summary>
        public static ILight GetLight(string name)
        {
            if (!sLights.TryGetValue(name, out ILight light))
            {
                XElement data = CActionGame.Current.ActionGameParams.Elements("Light").FirstOrDefault(l => (string)l.Attribute("Name") == name);
                light = data == null ? null : new CLight(name, (float)data.Attribute("Radius"));
                sLights[name] = light;
            }

            return light;
        }

        public static IModel CreateModel(string name) => name == null ? null : new CModel();

        public static void RemoveModel(IModel model)
        {
        }
    }
}

namespace Engine.Physics
{
    public interface ICollisionDetector
    {
        int RayCollisionGroupId { get; set; }

        int DefaultRayCollisionGroupId { get; }

        bool RayIntersectsAnything(TVector3 origin, TVector3 direction, float distance);
    }
}

namespace Engine.Physics.API
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Engine.Games.Action;
    using Microsoft.Xna.Framework;

    /// <summary>The collision table between groups, and rays against the level's obstacle boxes (Box: Min, Max).</summary>
    public static class Simulator
    {
        private static readonly HashSet<(int, int)> sDisabled = new HashSet<(int, int)>();
        private static List<BoundingBox> sObstacles = new List<BoundingBox>();

        internal static List<(string, BoundingBox)> Triggers { get; private set; } = new List<(string, BoundingBox)>();

        public static ICollisionDetector CollisionDetector { get; } = new CCollisionDetector();

        public static void EnableCollisions(int groupA, int groupB, bool enabled)
        {
            if (enabled)
            {
                sDisabled.Remove((groupA, groupB));
                sDisabled.Remove((groupB, groupA));
            }
            else
            {
                sDisabled.Add((groupA, groupB));
            }
        }

        internal static bool CollisionsEnabled(int groupA, int groupB) => !sDisabled.Contains((groupA, groupB)) && !sDisabled.Contains((groupB, groupA));

        public static void Reset() => sDisabled.Clear();

        private static BoundingBox Box(XElement data) => new BoundingBox(
            new CPropertyParser(data).GetVector3Property("Min").ToXnaVector3(), new CPropertyParser(data).GetVector3Property("Max").ToXnaVector3());

        /// <summary>Reads the level's obstacle boxes and trigger boxes (Trigger: Name, Min, Max).</summary>
        internal static void Load(XElement level)
        {
            sObstacles = level.Elements("Box").Select(Box).ToList();
            Triggers = level.Elements("Trigger").Select(t => ((string)t.Attribute("Name"), Box(t))).ToList();
        }

        /// <summary>Where a ray meets a character's upright capsule, taken as a cylinder.</summary>
        internal static float? RayCapsule(Vector3 origin, Vector3 direction, CCharacter character, float extraRadius)
        {
            Vector2 offset = new Vector2(origin.X - character.Position.X, origin.Z - character.Position.Z);
            Vector2 flat = new Vector2(direction.X, direction.Z);
            float radius = character.CapsuleRadius + extraRadius;
            float a = flat.LengthSquared();
            float b = 2 * Vector2.Dot(offset, flat);
            float discriminant = b * b - 4 * a * (offset.LengthSquared() - radius * radius);
            if (a < 1e-8f || discriminant < 0)
            {
                return null;
            }

            float t = (-b - MathF.Sqrt(discriminant)) / (2 * a);
            t = t < 0 ? (-b + MathF.Sqrt(discriminant)) / (2 * a) : t;
            float y = origin.Y + direction.Y * t - character.Position.Y;
            return t >= 0 && y >= 0 && y <= character.CapsuleHeight ? t : (float?)null;
        }

        private class CCollisionDetector : ICollisionDetector
        {
            public int RayCollisionGroupId { get; set; } = -1;

            public int DefaultRayCollisionGroupId => -1;

            public bool RayIntersectsAnything(TVector3 origin, TVector3 direction, float distance)
            {
                Ray ray = new Ray(origin.ToXnaVector3(), direction.ToXnaVector3());
                return sObstacles.Any(box => ray.Intersects(box) is float at && at <= distance);
            }
        }
    }
}
