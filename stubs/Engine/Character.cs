// Stand-in for the game engine's characters and weapons (namespace Engine.Games.Action): movement by
// velocity, state machines, animation clocks with events, sound sources, a straight-line path finder
// and shots cast as rays against the characters' capsules.
namespace Engine.Animation
{
    public delegate void AnimationEventHandler(int eventIndex);
}

namespace Engine.Logic.Components
{
    using System.Collections.Generic;
    using Engine.Games.Action;

    public interface IBotGuide
    {
        bool HasSpline { get; }

        TVector3 Position { get; }

        void SetSpline(CCharacterParams param);

        void ResetToFirstNode();
    }

    /// <summary>A path of points from the character's data (Path: "x,y,z;x,y,z").</summary>
    internal class CBotGuide : IBotGuide
    {
        private readonly List<TVector3> mPoints = new List<TVector3>();
        private int mNode;

        public bool HasSpline => mPoints.Count > 0;

        public TVector3 Position { get; private set; }

        public void SetSpline(CCharacterParams param)
        {
            mPoints.Clear();
            foreach (string point in ((string)param.mData.Attribute("Path") ?? "").Split(';', System.StringSplitOptions.RemoveEmptyEntries))
            {
                mPoints.Add(new CPropertyParser(new System.Xml.Linq.XElement("P", new System.Xml.Linq.XAttribute("V", point))).GetVector3Property("V"));
            }

            ResetToFirstNode();
        }

        public void ResetToFirstNode()
        {
            mNode = 0;
            Position = HasSpline ? mPoints[0] : Position;
        }

        internal void Advance(float distance)
        {
            while (distance > 0 && mNode + 1 < mPoints.Count)
            {
                TVector3 toNext = mPoints[mNode + 1] - Position;
                float step = System.Math.Min(distance, toNext.Length);
                Position += toNext.GetNormalized() * step;
                distance -= step;
                mNode += step >= toNext.Length ? 1 : 0;
            }
        }
    }

    /// <summary>A straight line from StartPoint to EndPoint on the ground: there is no navigation mesh.</summary>
    public class CPathFinder
    {
        public TVector3 StartPoint { get; set; }

        public TVector3 EndPoint { get; set; }

        private TVector3 Flat => new TVector3(EndPoint.X - StartPoint.X, 0, EndPoint.Z - StartPoint.Z);

        public bool ValidWalkDirection => Flat.Length > 0.001f;

        public TVector3 WalkDirection => Flat.GetNormalized();

        public bool EndPointReached(float distance) => Flat.Length <= distance;
    }
}

namespace Engine.Games.Action
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Engine.Animation;
    using Engine.Audio;
    using Engine.Games.States;
    using Engine.Graphics;
    using Engine.Gui;
    using Engine.Gui.API;
    using Engine.Logic;
    using Engine.Logic.Components;
    using Engine.Physics.API;
    using Microsoft.Xna.Framework;

    public class CCharacter : CEntity
    {
        private const int Waiting = 0;
        private const int Playing = 1;
        private const int Finished = 2;
        private readonly Dictionary<int, CSource> mSoundSources = new Dictionary<int, CSource>();
        private readonly Dictionary<int, IParticleEmitter> mParticleEmitters = new Dictionary<int, IParticleEmitter>();
        private readonly Dictionary<int, AnimationEventHandler[]> mAnimationEventHandlers = new Dictionary<int, AnimationEventHandler[]>();
        private readonly List<CWeapon> mWeapons = new List<CWeapon>();
        private readonly CBotGuide mBotGuide = new CBotGuide();
        private XElement mMainClip;
        private XElement mUpperClip;
        private float mMainTime;
        private float mUpperTime;
        private int mActiveWeapon;
        private bool mVisible = true;
        internal int mGameState;

        public CCharacter(CCharacterParams param) : base(param.Id)
        {
            CharacterParams = param;
            Name = param.Name;
            Position = new TVector3(param.WorldMatrix.Translation);
            CPropertyParser template = param.Template.GetCustomProperties();
            CapsuleRadius = template.GetFloatProperty("CapsuleRadius");
            CapsuleHeight = template.GetFloatProperty("CapsuleHeight");
            MaxDamage = template.GetIntProperty("MaxDamage");
            CapsuleEnabled = true;
            StateMachine.AddState(new TState(Waiting, OnEnterWaitingState, elapsed => Waiting, null));
            StateMachine.AddState(new TState(Playing, OnEnterPlayingState, LoopPlaying, OnLeavePlayingState));
            StateMachine.AddState(new TState(Finished, OnEnterFinishedState, elapsed => { OnLoopFinishedState(elapsed); return Finished; }, null));
        }

        public string Name { get; }

        public int ControllerId => Math.Max(CharacterParams.LocalIndex, 0);

        internal bool IsLocal => CharacterParams.LocalIndex >= 0;

        public CCharacterParams CharacterParams { get; }

        public CCharacterTemplate CharacterTemplate => CharacterParams.Template;

        public TVector3 Position { get; set; }

        public TVector3 LinearVelocity { get; set; }

        public void ResetLinearVelocity() => LinearVelocity = new TVector3();

        public TVector3 ForwardVector { get; set; }

        public void SnapOrientation()
        {
        }

        public bool Visible
        {
            get => mVisible;
            set
            {
                if (mVisible != value)
                {
                    Console.WriteLine(value ? "{0} shown at {1}" : "{0} hidden", Name, Position);
                }

                mVisible = value;
            }
        }

        public float CapsuleRadius { get; }

        public float CapsuleHeight { get; }

        public bool CapsuleEnabled { get; set; }

        public int Damage { get; private set; }

        public int MaxDamage { get; }

        public bool FullDamage => Damage >= MaxDamage;

        public void IncreaseDamage(int damage)
        {
            Damage = Math.Min(Damage + damage, MaxDamage);
            Console.WriteLine("{0} damage {1} of {2}", Name, Damage, MaxDamage);
            OnIncreasedDamage();
        }

        public CStateMachine SubStateMachine { get; } = new CStateMachine();

        public bool IsPlaying => StateMachine.CurrentStateId == Playing;

        public bool IsFinished => StateMachine.CurrentStateId == Finished;

        public TTime ElapsedTime { get; private set; }

        public IBotGuide BotGuide => mBotGuide;

        public void AdvanceBotGuide(TTime elapsed, float distance) => mBotGuide.Advance(distance);

        public CPathFinder PathFinder { get; } = new CPathFinder();

        public CLayer Display { get; private set; }

        #region Animations: the template's clips (Id, Name, Length, Loop, Upper for upper-body clips, Events as times).

        private XElement Clip(int id) => CharacterTemplate.mData.Elements("Clip").FirstOrDefault(c => (int)c.Attribute("Id") == id);

        private static float Length(XElement clip) => (float)clip.Attribute("Length");

        private static bool Loops(XElement clip) => (bool?)clip.Attribute("Loop") ?? false;

        private static float Relative(XElement clip, float time) => Loops(clip) ? time / Length(clip) % 1f : Math.Min(time / Length(clip), 1f);

        public void PlayAnimation(int id, bool restart)
        {
            XElement clip = Clip(id);
            bool upper = (bool?)clip.Attribute("Upper") ?? false;
            bool running = upper ? UpperAnimationIsActive && mUpperClip == clip : mMainClip == clip && !MainAnimationIsStopped;
            if (restart || !running)
            {
                Console.WriteLine("{0} animation {1}", Name, (string)clip.Attribute("Name"));
                if (upper)
                {
                    mUpperClip = clip;
                    mUpperTime = 0;
                }
                else
                {
                    mMainClip = clip;
                    mMainTime = 0;
                }
            }
        }

        public int CurrentAnimationId => mMainClip == null ? -1 : (int)mMainClip.Attribute("Id");

        public float MainAnimationTimeRelative => mMainClip == null ? 0 : Relative(mMainClip, mMainTime);

        public bool MainAnimationIsStopped => mMainClip == null || (!Loops(mMainClip) && mMainTime >= Length(mMainClip));

        public bool UpperAnimationIsActive => mUpperClip != null && mUpperTime < Length(mUpperClip);

        public float UpperAnimationTimeRelative => mUpperClip == null ? 0 : Relative(mUpperClip, mUpperTime);

        public bool AnimationAffectsFullSkeleton(int id) => !((bool?)Clip(id).Attribute("Upper") ?? false);

        public bool DefaultAnimationEnabled { get; set; }

        public void RegisterAnimationEventHandlers(int id, AnimationEventHandler[] handlers) => mAnimationEventHandlers[id] = handlers;

        /// <summary>Advances a clip's clock; handler i runs when event i's time passes.</summary>
        private float Animate(XElement clip, float time, float elapsed)
        {
            if (clip == null)
            {
                return time;
            }

            float length = Length(clip);
            float end = Loops(clip) ? time + elapsed : Math.Min(time + elapsed, length);
            string[] events = ((string)clip.Attribute("Events") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            mAnimationEventHandlers.TryGetValue((int)clip.Attribute("Id"), out AnimationEventHandler[] handlers);
            for (int i = 0; handlers != null && i < events.Length && i < handlers.Length; i++)
            {
                float at = float.Parse(events[i], System.Globalization.CultureInfo.InvariantCulture);
                if (Math.Floor((end - at) / length) > Math.Floor((time - at) / length))
                {
                    handlers[i](i);
                }
            }

            return end;
        }

        #endregion

        public void AddSoundSource(int id, string sampleName) => mSoundSources[id] = new CSource(sampleName);

        public CSource GetSoundSource(int id) => mSoundSources.TryGetValue(id, out CSource source) ? source : null;

        public void AddParticleEmitter(int id, string name, TVector3 offset) => mParticleEmitters[id] = new CParticleEmitter();

        public IParticleEmitter GetParticleEmitter(int id) => mParticleEmitters.TryGetValue(id, out IParticleEmitter emitter) ? emitter : null;

        #region Weapons: made from the data's weapons by name.

        public void SetAvailableWeapons(string[] names)
        {
            mWeapons.Clear();
            foreach (string name in names)
            {
                XElement data = CActionGame.Current.ActionGameParams.Elements("Weapon").First(w => (string)w.Attribute("Name") == name);
                CWeapon weapon = CReflectionHelper.Create<CWeapon>((string)data.Attribute("Class"), Id * 100 + mWeapons.Count, new CWeaponParams(data));
                weapon.mOwner = this;
                mWeapons.Add(weapon);
            }
        }

        public void SelectFirstWeapon() => mActiveWeapon = 0;

        internal void SwitchWeapon()
        {
            if (mWeapons.Count > 1)
            {
                ActiveWeapon.SetTrigger(false);
                mActiveWeapon = (mActiveWeapon + 1) % mWeapons.Count;
                Console.WriteLine("{0} weapon {1}", Name, ActiveWeapon.Name);
                OnWeaponChanged();
            }
        }

        public CWeapon ActiveWeapon => mWeapons.ElementAtOrDefault(mActiveWeapon);

        public void EnableWeaponAutoReloading(bool enable) => mWeapons.ForEach(w => w.mAutoReloading = enable);

        public void SetWeaponTransform(Matrix transform)
        {
            if (ActiveWeapon != null)
            {
                ActiveWeapon.mTransform = transform;
            }
        }

        public void HideWeapon() => Console.WriteLine("{0} weapon hidden", Name);

        protected internal virtual void OnWeaponChanged()
        {
        }

        #endregion

        #region Level flow.

        internal void Begin()
        {
            StateMachine.ChangeState(Waiting);
            StateMachine.ChangeState(Playing);
        }

        internal void Finish() => StateMachine.ChangeState(Finished);

        private int LoopPlaying(TTime elapsed)
        {
            mGameState = OnLoopPlayingState(elapsed);
            SubStateMachine.Update(elapsed);
            return Playing;
        }

        protected internal virtual void InitCameras()
        {
        }

        /// <summary>Opens the HUD screen that the template names (Display) while enabled.</summary>
        protected internal virtual void EnableDisplay(bool enable)
        {
            if (enable)
            {
                Display = LayerManager.OpenLayer(CharacterTemplate.GetCustomProperties().GetStringProperty("Display"), null);
            }
            else if (Display != null)
            {
                LayerManager.CloseLayer(Display.Name);
                Display = null;
            }
        }

        protected internal virtual void OnEnterWaitingState()
        {
        }

        protected internal virtual void OnEnterPlayingState()
        {
        }

        protected internal virtual int OnLoopPlayingState(TTime elapsed) => (int)CGameMode.EState.Playing;

        protected internal virtual void OnLeavePlayingState()
        {
        }

        protected internal virtual void OnEnterFinishedState()
        {
        }

        protected internal virtual int OnLoopFinishedState(TTime elapsed) => (int)CGameMode.EState.Playing;

        protected internal virtual bool ObjectiveAchieved => true;

        protected internal virtual void OnIncreasedDamage()
        {
        }

        protected internal virtual void OnTrigger(CTrigger trigger)
        {
        }

        protected internal virtual void OnBulletImpact(TVector3 contactPoint, int damagePoints)
        {
        }

        protected internal virtual CLevelResults.TEntry GetLevelResults(bool success) => new CLevelResults.TEntry(Name);

        protected internal virtual void StoreLevelResultsInProfile(int levelIndex, bool success)
        {
        }

        protected internal virtual void SubmitScores(bool success)
        {
        }

        protected internal override void Restart()
        {
            Position = new TVector3(CharacterParams.WorldMatrix.Translation);
            ResetLinearVelocity();
            Damage = 0;
            CapsuleEnabled = true;
            mWeapons.ForEach(w => w.Refill());
        }

        #endregion

        /// <summary>Moves by the velocity, runs the states, the clips, the sounds and the weapons.</summary>
        public override void Update(TTime elapsed)
        {
            ElapsedTime = elapsed;
            TVector3 before = Position;
            Position += LinearVelocity * elapsed.FloatSeconds;
            if (IsLocal)
            {
                foreach ((string name, BoundingBox box) in Simulator.Triggers)
                {
                    if (box.Contains(Position.ToXnaVector3()) != ContainmentType.Disjoint && box.Contains(before.ToXnaVector3()) == ContainmentType.Disjoint)
                    {
                        OnTrigger(new CTrigger(name));
                    }
                }
            }

            foreach (CSource source in mSoundSources.Values)
            {
                source.Position = Position;
                source.Update(elapsed);
            }

            if (elapsed.IsPositive)
            {
                StateMachine.Update(elapsed);
                mMainTime = Animate(mMainClip, mMainTime, elapsed.FloatSeconds);
                mUpperTime = Animate(mUpperClip, mUpperTime, elapsed.FloatSeconds);
                mWeapons.ForEach(w => w.Update(elapsed));
            }

            base.Update(elapsed);
        }

        public override void Release()
        {
            mWeapons.ForEach(w => w.Release());
            base.Release();
        }
    }

    public interface IWeapon
    {
        string Name { get; }

        int AmmoInMagazine { get; }

        int AmmoInReserve { get; }

        bool IsFiring { get; }

        bool IsAimingAtEntity(float radius);
    }

    /// <summary>A weapon of the data: Damage, Magazine, Ammo (in reserve), Interval between shots, ReloadTime, Range, ShotGroup.</summary>
    public class CWeaponParams
    {
        internal readonly CPropertyParser mData;

        internal CWeaponParams(XElement data)
        {
            mData = new CPropertyParser(data);
        }

        public bool SingleShot => mData.GetBoolProperty("SingleShot");

        public CPropertyParser GetCustomProperties() => mData;
    }

    /// <summary>A weapon: Idle, Firing and Reloading states; each shot is a ray from the weapon's transform.</summary>
    public class CWeapon : CEntity, IWeapon
    {
        private const int Idle = 0;
        private const int Firing = 1;
        private const int Reloading = 2;
        private readonly CWeaponParams mParams;
        private TTime mSinceShot;
        private bool mTrigger;
        internal CCharacter mOwner;
        internal bool mAutoReloading;
        internal Matrix mTransform = Matrix.Identity;

        public CWeapon(int entityId, CWeaponParams param) : base(entityId)
        {
            mParams = param;
            Refill();
            StateMachine.AddState(new TState(Idle, null, elapsed => Idle, null));
            StateMachine.AddState(new TState(Firing, OnEnterFiringState, OnLoopFiringState, OnLeaveFiringState));
            StateMachine.AddState(new TState(Reloading, () => Console.WriteLine("{0} reloading", Name), LoopReloading, null));
            StateMachine.Begin(Idle);
        }

        public string Name => mParams.mData.GetStringProperty("Name");

        public int AmmoInMagazine { get; private set; }

        public int AmmoInReserve { get; private set; }

        public bool IsFiring => StateMachine.CurrentStateId == Firing;

        public Matrix FlashBoneTransform => mTransform;

        public override void Update(TTime elapsed)
        {
            StateMachine.Update(elapsed);
            base.Update(elapsed);
        }

        internal void Refill()
        {
            AmmoInMagazine = mParams.mData.GetIntProperty("Magazine");
            AmmoInReserve = mParams.mData.GetIntProperty("Ammo");
        }

        /// <summary>Held: an automatic weapon fires while it is held, a single-shot one once a press.</summary>
        internal void SetTrigger(bool pressed)
        {
            if (pressed && (!mTrigger || !mParams.SingleShot) && StateMachine.CurrentStateId == Idle)
            {
                if (AmmoInMagazine > 0)
                {
                    StateMachine.ChangeState(Firing);
                }
                else if (!mTrigger)
                {
                    Console.WriteLine("{0} empty", Name);
                }
            }

            mTrigger = pressed;
        }

        internal void Reload()
        {
            if (StateMachine.CurrentStateId != Reloading && AmmoInReserve > 0 && AmmoInMagazine < mParams.mData.GetIntProperty("Magazine"))
            {
                StateMachine.ChangeState(Reloading);
            }
        }

        private int LoopReloading(TTime elapsed)
        {
            if (StateMachine.CurrentStateLoopTime.FloatSeconds < mParams.mData.GetFloatProperty("ReloadTime"))
            {
                return Reloading;
            }

            int loaded = Math.Min(mParams.mData.GetIntProperty("Magazine") - AmmoInMagazine, AmmoInReserve);
            AmmoInMagazine += loaded;
            AmmoInReserve -= loaded;
            Console.WriteLine("{0} reloaded: {1}/{2}", Name, AmmoInMagazine, AmmoInReserve);
            return Idle;
        }

        protected internal virtual void OnEnterFiringState()
        {
            mSinceShot = new TTime();
            Shoot();
        }

        protected internal virtual int OnLoopFiringState(TTime elapsed)
        {
            mSinceShot += elapsed;
            if (mSinceShot.FloatSeconds < mParams.mData.GetFloatProperty("Interval"))
            {
                return Firing;
            }

            if (mParams.SingleShot || !mTrigger || AmmoInMagazine == 0)
            {
                return AmmoInMagazine == 0 && mAutoReloading && AmmoInReserve > 0 ? Reloading : Idle;
            }

            mSinceShot = new TTime();
            Shoot();
            return Firing;
        }

        protected internal virtual void OnLeaveFiringState()
        {
        }

        /// <summary>The first visible character, other than the holder, whose capsule the ray meets, and where.</summary>
        private CCharacter Target(float extraRadius, out float distance)
        {
            Vector3 origin = mTransform.Translation;
            Vector3 direction = Vector3.Normalize(mTransform.Forward);
            distance = mParams.mData.GetFloatProperty("Range");
            CCharacter target = null;
            foreach (CCharacter character in CLevel.Current.mCharacters)
            {
                float? hit = Simulator.RayCapsule(origin, direction, character, extraRadius);
                if (character != mOwner && character.Visible && character.CapsuleEnabled && hit < distance
                    && Simulator.CollisionsEnabled(mParams.mData.GetIntProperty("ShotGroup"), character.CharacterTemplate.GetCustomProperties().GetIntProperty("HitGroup")))
                {
                    distance = hit.Value;
                    target = character;
                }
            }

            return target != null && !Simulator.CollisionDetector.RayIntersectsAnything(new TVector3(origin), new TVector3(direction), distance) ? target : null;
        }

        public bool IsAimingAtEntity(float radius) => Target(radius, out _) != null;

        private void Shoot()
        {
            AmmoInMagazine--;
            CCharacter target = Target(0, out float distance);
            Console.WriteLine("{0} shot {1}", Name, target == null ? "missed" : "hit " + target.Name);
            target?.OnBulletImpact(new TVector3(mTransform.Translation + Vector3.Normalize(mTransform.Forward) * distance), mParams.mData.GetIntProperty("Damage"));
        }
    }
}
