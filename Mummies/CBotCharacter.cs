/*
 * Drives a hostile bot character through a sub-state machine that runs inside the base class's
 * playing state. The bot starts hidden and becomes visible in Search when Spawn is called. It then
 * switches between Search, Chase and Hit according to line of sight, attack distance and bullet
 * impacts, and it moves to Dead once its damage is full. Each frame of the playing state refreshes
 * the path start point, the facing and a cached copy of the local player's shared data. The Chase,
 * Dead and attack code all read that cached copy.
 */
using System;
using Engine;
using Engine.Animation;
using Engine.Games;
using Engine.Games.Action;
using Engine.Graphics;
using Engine.Logic;
using Engine.Physics;
using Engine.Logic.Components;
using State = Engine.Logic.TState;

namespace Mummies
{
    public class CBotCharacter : CGameCharacter
    {
        #region Enums
        /// <summary>
        /// Sub-states registered on SubStateMachine in the constructor; their int values are the
        /// state ids passed to Begin and ChangeState.
        /// </summary>
        private enum ESubState
        {
            Hidden,
            Search,
            Chase,
            Hit,
            Dead
        };
        #endregion

        #region Fields
        /// <summary>
        /// Copy of the local player's shared entry, refreshed each playing-state frame by
        /// CacheLocalCharacterData and read by the Chase, Search, Dead and attack code.
        /// </summary>
        private TSharedCharacterData mLocalCharacterData;
        private float mViewDistance;
        private int mAttackDamage;
        private bool mFullBodyHitAnimation;
        private bool mAlwaysRun;
        /// <summary>
        /// Countdown that Search must run down before it switches to Chase; it only decreases while
        /// the player is in sight.
        /// </summary>
        private TTime mChaseDelay;
        #endregion

        #region Init/shutdown
        public CBotCharacter(CCharacterParams param) : base(param)
        {
            // Sets both the sight range used by PlayerInSight and the distance beyond which a
            // finished corpse is hidden.
            mViewDistance = param.CustomLevelProperties.GetFloatProperty("BotViewDistance");
            mAttackDamage = param.BotParams.AttackDamage;
            // Decides in OnBulletImpact whether a hit goes through the Hit sub-state or only plays
            // an upper-body hit animation.
            mFullBodyHitAnimation = AnimationAffectsFullSkeleton((int)EAnimationId.Hit);
            mAlwaysRun = false;
            Reset();

            // Each array holds one handler per animation event index, so Walk and Run play a
            // footstep on both of their events.
            RegisterAnimationEventHandlers((int)EAnimationId.Walk, new AnimationEventHandler[] 
            {
                WalkAnimationEventHandler,
                WalkAnimationEventHandler
            });

            RegisterAnimationEventHandlers((int)EAnimationId.Run, new AnimationEventHandler[] 
            {
                RunAnimationEventHandler,
                RunAnimationEventHandler
            });

            // The attack animation raises three events, and each one runs its own range check and
            // can apply damage.
            RegisterAnimationEventHandlers((int)EAnimationId.Attack, new AnimationEventHandler[] 
            {
                AttackAnimationEventHandler,
                AttackAnimationEventHandler,
                AttackAnimationEventHandler
            });

            RegisterAnimationEventHandlers((int)EAnimationId.Death, new AnimationEventHandler[] 
            {
                DeathAnimationEventHandler
            });

            SubStateMachine.AddState(new State((int)ESubState.Hidden,
                OnEnterHiddenSubState, OnLoopHiddenSubState, OnLeaveHiddenSubState));
            SubStateMachine.AddState(new State((int)ESubState.Chase,
                OnEnterChaseSubState, OnLoopChaseSubState, OnLeaveChaseSubState));
            SubStateMachine.AddState(new State((int)ESubState.Search,
                OnEnterSearchSubState, OnLoopSearchSubState, OnLeaveSearchSubState));
            SubStateMachine.AddState(new State((int)ESubState.Hit,
                OnEnterHitSubState, OnLoopHitSubState, OnLeaveHitSubState));
            SubStateMachine.AddState(new State((int)ESubState.Dead,
                OnEnterDeadSubState, OnLoopDeadSubState, OnLeaveDeadSubState));

            AddSoundSource((int)ESoundId.FootStep, "MummyFootStep");
            AddSoundSource((int)ESoundId.Hurt, "MummyHurt");
            AddSoundSource((int)ESoundId.Attack, "MummyAttack");
            AddSoundSource((int)ESoundId.RoarOnChase, "MummyChase");
            AddSoundSource((int)ESoundId.Fall, "MummyFall");

            // Without a character template no blood emitter is created, which is why every later
            // GetParticleEmitter result is null-checked; AlwaysRun then stays false.
            CPropertyParser properties = (CharacterTemplate != null) ? CharacterTemplate.GetCustomProperties() : null;
            if (properties != null)
            {
                string particleEmitterName = properties.GetStringProperty("BloodParticleSystem");
                AddParticleEmitter((int)EParticleEmitterId.Blood, particleEmitterName, default(TVector3));
                mAlwaysRun = properties.GetBoolProperty("AlwaysRun");
            }
        }

        /// <summary>
        /// Hides the bot and rewinds its spline guide; the constructor and Restart both use it.
        /// </summary>
        private void Reset()
        {
            Visible = false;
            IBotGuide botGuide = BotGuide;
            if (botGuide.HasSpline)
            {
                botGuide.ResetToFirstNode();
            }
        }

        public override void Release()
        {
            base.Release();
        }
        #endregion

        #region Methods: CEntity overrides
        protected override void Restart()
        {
            base.Restart();
            // The sub-state machine is ended before Reset so that no sub-state loop keeps running
            // on a rewound bot.
            SubStateMachine.End();
            Reset();
        }

        public override void Update(TTime elapsed)
        {
            base.Update(elapsed);
        }

        protected override void OnPause(bool pause)
        {
            base.OnPause(pause);
        }
        #endregion

        #region Methods: Movement
        /// <summary>
        /// Turns the model to face the path finder's walk direction, flipping it for templates
        /// whose model points backwards; snap applies the turn at once instead of leaving it to the
        /// base class.
        /// </summary>
        private void SetOrientation(bool snap)
        {
            if (PathFinder.ValidWalkDirection)
            {
                bool invert = CharacterTemplate != null && CharacterTemplate.InvertModelOrientation;
                ForwardVector = invert ? PathFinder.WalkDirection * -1f : PathFinder.WalkDirection;

                if (snap)
                {
                    SnapOrientation();
                }
            }
        }

        /// <summary>
        /// Sets a horizontal velocity at walk or run speed and plays the matching animation; Y is
        /// zeroed so that only the X and Z parts of the direction move the bot.
        /// </summary>
        private void Walk(bool run, TVector3 direction)
        {
            if (CharacterTemplate != null)
            {
                float speed = (run) ? CharacterTemplate.RunSpeed : CharacterTemplate.WalkSpeed;
                TVector3 movement = direction * speed;
                movement.Y = 0.0f;
                LinearVelocity = movement;

                EAnimationId animationId = (run) ? EAnimationId.Run : EAnimationId.Walk;
                PlayAnimation((int)animationId, false);
            }
        }

        /// <summary>
        /// Takes the first shared entry marked local whose entity id is not this bot's own; if none
        /// matches, the previously cached data is left as it was.
        /// </summary>
        private void CacheLocalCharacterData()
        {
            bool found = false;
            CArray<TSharedCharacterData> characterData = CharacterParams.SharedData;
            for (int i = 0, count = characterData.Size; i < count && !found; i++)
            {
                TSharedCharacterData data = characterData.Get(i);
                if (data.mIsLocal && data.mEntityId != Id)
                {
                    found = true;
                    mLocalCharacterData = data;
                }
            }
        }
        #endregion

        #region Methods: PlayingState
        protected override void OnEnterPlayingState()
        {
            base.OnEnterPlayingState();

            IBotGuide botGuide = BotGuide;
            // When the level gives a spline, the bot starts on it and is moved along it by two
            // capsule radii.
            botGuide.SetSpline(CharacterParams);
            if (botGuide.HasSpline)
            {
                Position = botGuide.Position;
                AdvanceBotGuide(default(TTime), CapsuleRadius*2.0f);
            }

            DefaultAnimationEnabled = false;
            // A zero-time Update applies the new position and animation state before the bot
            // becomes visible.
            Update(default(TTime));
            Visible = true;
            SubStateMachine.Begin((int)ESubState.Hidden);
        }
        
        protected override int OnLoopPlayingState(TTime elapsed)
        {
            int state = base.OnLoopPlayingState(elapsed);

            // Moving the path start to the current position every frame keeps WalkDirection
            // pointing from where the bot is now.
            PathFinder.StartPoint = Position;
            SetOrientation(false);

            CacheLocalCharacterData();
            
            IParticleEmitter bloodParticleEmitter = GetParticleEmitter((int)EParticleEmitterId.Blood);
            if (bloodParticleEmitter != null)
            {
                // The blood rate falls by 2 per second and is clamped to 0..1, so the rate of 1
                // set by a bullet hit fades to 0 in half a second; for example, a 0.1 s frame
                // lowers it by 0.2.
                float amount = 2f * elapsed.FloatSeconds;
                bloodParticleEmitter.Rate = CMath.Clamp(bloodParticleEmitter.Rate - amount, 0f, 1f);
            }

            return state;
        }

        protected override void OnLeavePlayingState()
        {
            base.OnLeavePlayingState();

            // Read before the machine is ended so that it reflects the sub-state that was active
            // when the playing state ended.
            bool isDead = IsDead;

            SubStateMachine.End();
            ResetLinearVelocity();
            
            // A dead bot keeps its death pose; any other bot goes back to idle.
            if (!isDead)
            {
                PlayAnimation((int)EAnimationId.Idle, false);
            }

            IParticleEmitter bloodParticleEmitter = GetParticleEmitter((int)EParticleEmitterId.Blood);
            if (bloodParticleEmitter != null)
            {
                bloodParticleEmitter.Rate = 0f;
            }
        }
        #endregion

        #region Methods: FinishedState
        protected override void OnEnterFinishedState()
        {
            base.OnEnterFinishedState();
        }

        protected override int OnLoopFinishedState(TTime elapsed)
        {
            return base.OnLoopFinishedState(elapsed);
        }
        #endregion

        #region Methods: State queries
        public bool IsHidden 
        { 
            get { return SubStateMachine.CurrentStateId == (int)ESubState.Hidden; }
        }

        public bool IsDead 
        {
            get { return SubStateMachine.CurrentStateId == (int)ESubState.Dead; }
        }
        #endregion

        #region Methods: HiddenSubState
        private void OnEnterHiddenSubState()
        {
            Visible = false;
        }

        private int OnLoopHiddenSubState(TTime elapsed)
        {
            // Hidden never leaves on its own; only Spawn moves the bot on to Search.
            ESubState state = ESubState.Hidden;
            return (int)state;
        }

        private void OnLeaveHiddenSubState()
        {
            // no-op
        }
        #endregion

        #region Methods: ChaseSubState
        private void OnEnterChaseSubState()
        {
            // Chase starts by heading for the player's last cached position.
            PathFinder.EndPoint = mLocalCharacterData.mPosition;
        }

        private int OnLoopChaseSubState(TTime elapsed)
        {
            ESubState state = ESubState.Chase;

            bool seePlayer = PlayerInSight(ref mLocalCharacterData);
            // The bot is within attack distance when the path end point is that close; the end
            // point is the player's last seen position, not always the current one.
            if (PathFinder.EndPointReached(CharacterParams.BotParams.AttackDistance))
            {
                ResetLinearVelocity();

                if (seePlayer)
                {
                    // Player in range, attack!
                    PathFinder.EndPoint = mLocalCharacterData.mPosition;
                    // The end point is refreshed first so that the next frame measures the
                    // distance against where the player is now.
                    PlayAnimation((int)EAnimationId.Attack, false);
                }
                else
                {
                    // Player out of range, back to search state!
                    state = ESubState.Search;
                }
            }
            else
            {
                // Player not in range yet, chase him!
                if (CurrentAnimationId != (int)EAnimationId.Attack || MainAnimationTimeRelative > 0.8f)
                {
                    // Movement is held back while an attack animation is less than 80% played, so
                    // an attack is not cut off by walking.
                    if (PathFinder.ValidWalkDirection)
                    {
                        Walk(mAlwaysRun, PathFinder.WalkDirection);
                    }

                    if (seePlayer)
                    {
                        // The roar is queued with a delay of 2000 ms plus a random
                        // CMath.GetRandomInt(4000) value.
                        TTime delay = TTime.FromMilliseconds(2000 + CMath.GetRandomInt(4000));
                        PlaySound3D(ESoundId.RoarOnChase, delay, HeadPosition);
                    }
                }

                if (seePlayer)
                {
                    // The end point only follows the player while the player is seen, so a bot
                    // that loses sight walks to the last seen spot and then returns to Search.
                    PathFinder.EndPoint = mLocalCharacterData.mPosition;
                }
            }

            return (int)state;
        }

        private void OnLeaveChaseSubState()
        {
            // no-op
        }
        #endregion

        #region Methods: SearchSubState
        private void OnEnterSearchSubState()
        {
            ResetLinearVelocity();
            PlayAnimation((int)EAnimationId.Idle, false);
            // A random delay from CMath.GetRandomInt(1000), in milliseconds, staggers when bots
            // that spot the player at the same moment start chasing.
            mChaseDelay = TTime.FromMilliseconds(CMath.GetRandomInt(1000));
        }

        private int OnLoopSearchSubState(TTime elapsed)
        {
            ESubState state = ESubState.Search;

            bool seePlayer = PlayerInSight(ref mLocalCharacterData);
            if (seePlayer)
            {
                // The delay is not reset when sight is lost, so the time already counted down
                // carries over to the next sighting.
                if (mChaseDelay.IsPositive)
                {
                    mChaseDelay -= elapsed;
                }
                else
                {
                    // Player in sight, chase him!
                    state = ESubState.Chase;
                }
            }

            return (int)state;
        }

        private void OnLeaveSearchSubState()
        {
            // no-op
        }
        #endregion

        #region Methods: HitSubState
        private void OnEnterHitSubState()
        {
            PlayAnimation((int)EAnimationId.Hit, true);
            ResetLinearVelocity();
        }

        private int OnLoopHitSubState(TTime elapsed)
        {
            ESubState state = ESubState.Hit;

            // Hit ends once the hit animation has stopped being the current animation, and the bot
            // then searches again.
            if (CurrentAnimationId != (int)EAnimationId.Hit)
            {
                state = ESubState.Search;
            }

            return (int)state;
        }

        private void OnLeaveHitSubState()
        {
            // no-op
        }
        #endregion

        #region Methods: DeadSubState
        private void OnEnterDeadSubState()
        {
            // The default animation is switched off so that nothing replaces the death pose once
            // it finishes.
            DefaultAnimationEnabled = false;
            ResetLinearVelocity();
            PlayAnimation((int)EAnimationId.Death, true);
            StopSound(ESoundId.RoarOnChase);
            StopSound(ESoundId.Attack);
            PlaySound3D(ESoundId.Hurt, default(TTime), Position);
        }

        private int OnLoopDeadSubState(TTime elapsed)
        {
            ESubState state = ESubState.Dead;

            // Once the death animation has stopped, the corpse stays visible until the local
            // player is at least the view distance away, and then it is hidden.
            if (MainAnimationIsStopped && Visible)
            {
                float distance = (mLocalCharacterData.mPosition - Position).Length;
                if (distance >= mViewDistance)
                {
                    Visible = false;
                }
            }

            // Dead never changes state on its own; only Restart and the end of the playing state
            // end it.
            return (int)state;
        }

        private void OnLeaveDeadSubState()
        {
            // no-op
        }
        #endregion

        #region Methods: Misc
        private TVector3 HeadPosition
        {
            get 
            { 
                TVector3 head = Position;
                // The eyes sit at 70% of the capsule height; a capsule 2 units tall puts them 1.4
                // units above Position.
                head.Y += CapsuleHeight * 0.7f;
                return head;
            }
        }

        /// <summary>
        /// Casts a ray from the bot's eyes to a point at 75% of the player's capsule height. The
        /// player is seen only if the distance is above zero, no more than the view distance, and
        /// nothing in the line-of-sight collision group blocks the ray.
        /// </summary>
        private bool PlayerInSight(ref TSharedCharacterData playerData)
        {
            bool inSight = false;

            TVector3 eyes = HeadPosition;
            TVector3 center = playerData.mPosition;
            center.Y += playerData.mCapsuleHeight * 0.75f;
            TVector3 dir = center - eyes;
            float distance = dir.Length;
            if (distance > 0f && distance <= mViewDistance)
            {
                dir.Normalize();
                ICollisionDetector collisionDetector = Engine.Physics.API.Simulator.CollisionDetector;
                collisionDetector.RayCollisionGroupId = (int)ECollisionGroupId.PlayerLineOfSight;
                inSight = !collisionDetector.RayIntersectsAnything(eyes, dir, distance);
                // The detector's ray group is shared, so it is put back to the default after the
                // query for other ray casts.
                collisionDetector.RayCollisionGroupId = collisionDetector.DefaultRayCollisionGroupId;
            }

            return inSight;
        }
        #endregion

        #region Methods: AnimationEvents
        private void WalkAnimationEventHandler(int eventIndex)
        {
            PlaySound3D(ESoundId.FootStep, default(TTime), Position);
        }

        private void RunAnimationEventHandler(int eventIndex)
        {
            PlaySound3D(ESoundId.FootStep, default(TTime), Position);
        }

        private void AttackAnimationEventHandler(int eventIndex)
        {
            // The range is checked again at each attack event, so a player who steps out of hit
            // distance before the event takes no damage; the attack sound plays either way.
            float distance = (Position - mLocalCharacterData.mPosition).Length;
            if (distance <= CharacterParams.BotParams.HitDistance)
            {
                CGameCharacter player = Engine.Logic.API.World.GetEntityAs<CGameCharacter>(mLocalCharacterData.mEntityId);
                if (player != null)
                {
                    player.IncreaseDamage(mAttackDamage);
                }
            }
            PlaySound3D(ESoundId.Attack, default(TTime), HeadPosition);
        }

        private void DeathAnimationEventHandler(int eventIndex)
        {
            // The capsule is turned off when the fall event fires, so the body stops blocking from
            // that point of the death animation onward.
            CapsuleEnabled = false;
            PlaySound3D(ESoundId.Fall, default(TTime), Position);
        }
        #endregion

        #region Methods: Collision events
        protected override void OnBulletImpact(TVector3 contactPoint, int damagePoints)
        {
            // Impacts on a dead bot are ignored completely: no blood, no damage and no reaction.
            if (!IsDead)
            {
                IParticleEmitter bloodParticleEmitter = GetParticleEmitter((int)EParticleEmitterId.Blood);
                if (bloodParticleEmitter != null)
                {
                    bloodParticleEmitter.Rate = 1f;
                    bloodParticleEmitter.Position = contactPoint;
                }

                IncreaseDamage(damagePoints);

                if (FullDamage)
                {
                    SubStateMachine.ChangeState((int)ESubState.Dead);
                }
                else
                {
                    if (mFullBodyHitAnimation)
                    {
                        // Hit only restarts once its animation is past 40%, so rapid shots do not
                        // keep restarting it from the first frame; earlier impacts go through
                        // ChangeState instead.
                        if (SubStateMachine.CurrentStateId == (int)ESubState.Hit && MainAnimationTimeRelative > 0.4f)
                        {
                            PlayAnimation((int)EAnimationId.Hit, true);
                        }
                        else
                        {
                            SubStateMachine.ChangeState((int)ESubState.Hit);
                        }
                    }
                    else
                    {
                        // With an upper-body-only hit, the hit animation and the hurt sound,
                        // delayed by 1 s, play only when no upper animation is running or the
                        // current one is past halfway.
                        if (!UpperAnimationIsActive || UpperAnimationTimeRelative > 0.5f)
                        {
                            PlayAnimation((int)EAnimationId.Hit, true);
                            PlaySound3D(ESoundId.Hurt, TTime.FromMilliseconds(1000), HeadPosition);
                        }
                    }
                }
            }
        }

        public void Spawn(TVector3 position, TVector3 direction)
        {
            // Spawn only acts on a hidden bot, so calling it on a bot that is already active does
            // nothing.
            if (SubStateMachine.CurrentStateId == (int)ESubState.Hidden)
            {
                Position = position;

                PathFinder.StartPoint = position;
                // A path end one direction vector ahead makes WalkDirection equal the requested
                // direction, and SetOrientation(true) snaps the model to face it at once.
                PathFinder.EndPoint = position + direction;
                SetOrientation(true);
                Update(default(TTime));
                Visible = true;
                SubStateMachine.ChangeState((int)ESubState.Search);
            }
        }
        #endregion
    }
}
