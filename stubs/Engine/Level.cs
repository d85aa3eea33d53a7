// Stand-in for the game engine's level and entities (namespaces Engine.Logic, Engine.Games.States,
// Engine.Games.Action): it only moves, times and calls the game's overrides; the game logic is the game's.
namespace Engine.Logic
{
    using System;
    using System.Collections.Generic;

    public struct TState
    {
        internal readonly int mId;
        internal readonly Action mEnter;
        internal readonly Func<TTime, int> mLoop;
        internal readonly Action mLeave;

        public TState(int id, Action enter, Func<TTime, int> loop, Action leave)
        {
            mId = id;
            mEnter = enter;
            mLoop = loop;
            mLeave = leave;
        }
    }

    public class CSubEntity
    {
        public CSubEntity(int id)
        {
            Id = id;
        }

        public int Id { get; }

        public virtual void Update(TTime elapsed)
        {
        }

        public virtual void Release()
        {
        }
    }

    public class CEntity
    {
        private readonly List<CSubEntity> mSubEntities = new List<CSubEntity>();

        public CEntity(int id)
        {
            Id = id;
        }

        public int Id { get; }

        public Games.States.CStateMachine StateMachine { get; } = new Games.States.CStateMachine();

        public void AddSubEntity(CSubEntity subEntity) => mSubEntities.Add(subEntity);

        /// <summary>Updates the sub-entities with their owner.</summary>
        public virtual void Update(TTime elapsed) => mSubEntities.ForEach(e => e.Update(elapsed));

        public virtual void Release() => mSubEntities.ForEach(e => e.Release());

        protected internal virtual void Restart()
        {
        }

        protected internal virtual void OnPause(bool pause)
        {
        }

        protected void cassert(bool condition, string message)
        {
            if (!condition)
            {
                Console.WriteLine("assertion failed: {0}", message);
            }
        }
    }

    public class CTrigger
    {
        internal CTrigger(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace Engine.Logic.API
{
    using System.Linq;
    using Engine.Games.Action;

    public static class World
    {
        public static T GetEntityAs<T>(int id) where T : class => CLevel.Current?.mCharacters.FirstOrDefault(c => c.Id == id) as T;
    }
}

namespace Engine.Games.States
{
    using System.Collections.Generic;
    using Engine.Logic;

    /// <summary>States by id: a loop's returned id changes the state.</summary>
    public class CStateMachine
    {
        private readonly Dictionary<int, TState> mStates = new Dictionary<int, TState>();
        private TState? mCurrent;

        public int CurrentStateId => mCurrent?.mId ?? -1;

        public TTime CurrentStateLoopTime { get; private set; }

        public int CurrentStateLoopCount { get; private set; }

        public void AddState(TState state) => mStates[state.mId] = state;

        public void Begin(int id) => ChangeState(id);

        public void End()
        {
            TState? current = mCurrent;
            mCurrent = null;
            current?.mLeave?.Invoke();
        }

        public void ChangeState(int id)
        {
            End();
            mCurrent = mStates[id];
            CurrentStateLoopTime = new TTime();
            CurrentStateLoopCount = 0;
            mCurrent.Value.mEnter?.Invoke();
        }

        internal void Update(TTime elapsed)
        {
            if (mCurrent is TState current)
            {
                CurrentStateLoopTime += elapsed;
                int next = current.mLoop(elapsed);
                CurrentStateLoopCount++;
                if (next != current.mId && mCurrent?.mId == current.mId && mStates.ContainsKey(next))
                {
                    ChangeState(next);
                }
            }
        }
    }
}

namespace Engine.Games.Action
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;
    using Engine.Games.States;
    using Engine.Gui.API;
    using Engine.Input.API;
    using Engine.Logic;
    using Engine.Physics.API;
    using Microsoft.Xna.Framework;

    /// <summary>
    /// A level of the data: its scenery points, obstacle and trigger boxes and characters. States:
    /// Playing, Finishing (won or lost), Results.
    /// </summary>
    public class CLevel
    {
        private const int Playing = 0;
        private const int Finishing = 1;
        private const int Results = 2;
        internal readonly List<CCharacter> mCharacters = new List<CCharacter>();
        private readonly CArray<TSharedCharacterData> mSharedData = new CArray<TSharedCharacterData>();
        private readonly CStateMachine mStateMachine = new CStateMachine();
        private CGameMode mGameMode;
        private bool mLost;

        public CLevel(CLevelParams param)
        {
            LevelParams = param;
            mStateMachine.AddState(new TState(Playing, () => Enter("Playing", OnEnterPlayingState), OnLoopPlayingState, null));
            mStateMachine.AddState(new TState(Finishing, () => Enter(mLost ? "Finishing, lost" : "Finishing, won", OnEnterFinishingState),
                elapsed => mStateMachine.CurrentStateLoopTime.FloatSeconds >= 4f ? Results : Finishing, null));
            mStateMachine.AddState(new TState(Results, () => Enter("Results", OnEnterResultsState), elapsed => Results, null));
        }

        internal static CLevel Current { get; private set; }

        public CLevelParams LevelParams { get; }

        private List<CCharacter> Bots => mCharacters.Where(c => !c.IsLocal).ToList();

        public int BotCharactersCount => Bots.Count;

        public CCharacter GetBotCharacter(int index) => Bots[index];

        public CCharacter GetLocalCharacter(int index) => mCharacters.Where(c => c.IsLocal).ElementAtOrDefault(index);

        /// <summary>A named point of the level's scenery in the data.</summary>
        public bool GetSceneryModelBoneTransform(string name, out Matrix transform)
        {
            XElement point = LevelParams.mData.Elements("Point").FirstOrDefault(p => (string)p.Attribute("Name") == name);
            transform = point == null ? Matrix.Identity : Matrix.CreateTranslation(new CPropertyParser(point).GetVector3Property("Position").ToXnaVector3());
            return point != null;
        }

        internal static CLevel Load(CLevelParams param, CGameMode gameMode)
        {
            LayerManager.OpenLayer("Loading", param);
            CLevel level = CReflectionHelper.Create<CLevel>((string)param.mData.Attribute("Class"), param);
            Current = level;
            level.mGameMode = gameMode;
            Simulator.Load(param.mData);
            int localIndex = 0;
            foreach (XElement character in param.mData.Elements("Character"))
            {
                XElement template = CActionGame.Current.ActionGameParams.Elements("Character").First(t => (string)t.Attribute("Name") == (string)character.Attribute("Template"));
                bool isLocal = (bool?)template.Attribute("Local") ?? false;
                var characterParams = new CCharacterParams(character, new CCharacterTemplate(template), param, level.mSharedData,
                    isLocal ? localIndex++ : -1, level.mCharacters.Count + 1, isLocal ? ControllerManager.PlayerName : (string)template.Attribute("Name") + level.mCharacters.Count);
                level.mSharedData.Add(default);
                level.mCharacters.Add(CReflectionHelper.Create<CCharacter>((string)template.Attribute("Class"), characterParams));
            }

            level.RefreshSharedData();
            level.OnFinalLoadingStep();
            LayerManager.CloseLayer("Loading");
            foreach (CCharacter character in level.mCharacters.Where(c => c.IsLocal))
            {
                character.InitCameras();
                character.EnableDisplay(true);
            }

            level.Begin();
            return level;
        }

        private void Begin()
        {
            mLost = false;
            mCharacters.ForEach(c => c.Begin());
            mStateMachine.ChangeState(Playing);
        }

        private void Enter(string state, Action hook)
        {
            Console.WriteLine("level {0}: {1}", LevelParams.Index + 1, state);
            hook();
        }

        private void RefreshSharedData()
        {
            for (int i = 0; i < mCharacters.Count; i++)
            {
                CCharacter c = mCharacters[i];
                mSharedData.Set(i, new TSharedCharacterData
                {
                    mEntityId = c.Id, mIsLocal = c.IsLocal, mPosition = c.Position, mCapsuleHeight = c.CapsuleHeight, mIsDead = c.FullDamage
                });
            }
        }

        internal void Frame(TTime elapsed)
        {
            Update(elapsed);
            foreach (CCharacter character in mCharacters.ToList())
            {
                character.Update(elapsed);
                mLost |= character.IsLocal && character.mGameState == (int)CGameMode.EState.Losing;
            }

            RefreshSharedData();
        }

        internal void Pause(bool pause) => mCharacters.ForEach(c => c.OnPause(pause));

        internal void Replay()
        {
            Restart();
            Begin();
        }

        internal void Release()
        {
            foreach (CCharacter character in mCharacters)
            {
                if (character.IsLocal)
                {
                    character.EnableDisplay(false);
                }

                character.Release();
            }

            Current = null;
        }

        protected internal virtual void Update(TTime elapsed) => mStateMachine.Update(elapsed);

        protected internal virtual void OnFinalLoadingStep()
        {
        }

        protected internal virtual void OnGamePurchased()
        {
        }

        protected internal virtual void OnEnterPlayingState()
        {
        }

        protected internal virtual int OnLoopPlayingState(TTime elapsed) => mLost || ObjectiveAchieved ? Finishing : Playing;

        protected internal virtual bool ObjectiveAchieved => mCharacters.Where(c => c.IsLocal).All(c => c.ObjectiveAchieved);

        protected internal virtual void OnEnterFinishingState() => mCharacters.ForEach(c => c.Finish());

        /// <summary>Stores each local player's results in the profile, submits the scores and shows them.</summary>
        protected internal virtual void OnEnterResultsState()
        {
            bool success = !mLost;
            var entries = new List<CLevelResults.TEntry>();
            foreach (CCharacter character in mCharacters.Where(c => c.IsLocal))
            {
                entries.Add(character.GetLevelResults(success));
                character.StoreLevelResultsInProfile(LevelParams.Index, success);
                character.SubmitScores(success);
            }

            ControllerManager.GetProfileData<CCommonProfileData>(0).Save();
            CGameMode gameMode = mGameMode;
            int index = LevelParams.Index;
            LayerManager.OpenLayer("LevelResults", new CLevelResults(entries, success, LevelParams,
                () => gameMode.OnResultsAccepted(success, index), gameMode.OnResultsCanceled));
        }

        protected internal virtual void Restart() => mCharacters.ForEach(c => c.Restart());

        protected void cassert(bool condition, string message)
        {
            if (!condition)
            {
                Console.WriteLine("assertion failed: {0}", message);
            }
        }
    }

    public struct TSharedCharacterData
    {
        public int mEntityId;
        public bool mIsLocal;
        public TVector3 mPosition;
        public float mCapsuleHeight;
        public bool mIsDead;
    }

    public class CBotParams
    {
        internal CBotParams(CPropertyParser data)
        {
            AttackDamage = data.GetIntProperty("AttackDamage");
            AttackDistance = data.GetFloatProperty("AttackDistance");
            HitDistance = data.GetFloatProperty("HitDistance");
        }

        public int AttackDamage { get; }

        public float AttackDistance { get; }

        public float HitDistance { get; }
    }

    /// <summary>A character template of the data: speeds, capsule, damage, clips and custom properties.</summary>
    public class CCharacterTemplate
    {
        internal readonly XElement mData;

        internal CCharacterTemplate(XElement data)
        {
            mData = data;
        }

        private CPropertyParser Data => new CPropertyParser(mData);

        public float WalkSpeed => Data.GetFloatProperty("WalkSpeed");

        public float RunSpeed => Data.GetFloatProperty("RunSpeed");

        public Vector2 LookSpeed => Vector2(Data.GetStringArrayProperty("LookSpeed"));

        public Vector2 LookSensitivityFactor => Vector2(Data.GetStringArrayProperty("LookSensitivityFactor"));

        public bool InvertModelOrientation => Data.GetBoolProperty("InvertModelOrientation");

        public CPropertyParser GetCustomProperties() => Data;

        private static Vector2 Vector2(string[] values) => new Vector2(float.Parse(values[0], CultureInfo.InvariantCulture), float.Parse(values[1], CultureInfo.InvariantCulture));
    }

    public class CCharacterParams
    {
        internal readonly XElement mData;

        internal CCharacterParams(XElement data, CCharacterTemplate template, CLevelParams level, CArray<TSharedCharacterData> sharedData, int localIndex, int id, string name)
        {
            mData = data;
            Template = template;
            CustomLevelProperties = level.GetCustomProperties();
            BotParams = new CBotParams(new CPropertyParser(CActionGame.Current.ActionGameParams.Element("Bot")));
            SharedData = sharedData;
            LocalIndex = localIndex;
            Id = id;
            Name = name;
            CPropertyParser properties = new CPropertyParser(data);
            WorldMatrix = Matrix.CreateWorld(properties.GetVector3Property("Position").ToXnaVector3(), properties.GetVector3Property("Forward").ToXnaVector3(), Vector3.Up);
            PublishScores = CustomLevelProperties.GetBoolProperty("PublishScores");
            GameModeId = CustomLevelProperties.GetIntProperty("GameModeId");
            StageId = CustomLevelProperties.GetIntProperty("StageId");
            LevelCount = CGameMode.LevelCount;
        }

        internal int Id { get; }

        internal string Name { get; }

        public CCharacterTemplate Template { get; }

        public CPropertyParser CustomLevelProperties { get; }

        public CBotParams BotParams { get; }

        public CArray<TSharedCharacterData> SharedData { get; }

        public int LocalIndex { get; }

        public Matrix WorldMatrix { get; }

        public bool PublishScores { get; }

        public int GameModeId { get; }

        public int StageId { get; }

        /// <summary>How many levels the game's data holds.</summary>
        public int LevelCount { get; }
    }
}
