// Stand-in for the game engine's host (namespaces Engine.Games, Engine.Games.Action): loads the game's
// data, creates its classes by the names in it, reads typed commands as gamepad input and plays
// levels frame by frame. Nothing is drawn.
namespace Engine.Games.Action
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml.Linq;
    using Engine.Audio;
    using Engine.Gui;
    using Engine.Gui.API;

    public interface IGameMode
    {
        void PauseLevel(bool pause);

        void QuitLevel(bool saveProgress);
    }

    public class CActionGame : IDisposable
    {
        internal static readonly TTime FrameTime = new TTime(1.0 / 30);
        private readonly XElement mGameParams;
        private readonly XElement mActionGameParams;
        private TVector2 mWalk;
        private TVector2 mLook;
        private bool mRun;
        private bool mFire;

        /// <summary>Loads the named data files from the Content folder beside the program.</summary>
        public CActionGame(string gameParams, string actionGameParams)
        {
            Current = this;
            LayerManager.Reset();
            Input.API.ControllerManager.Reset();
            Graphics.API.SceneManager.Reset();
            CMath.Reset();
            mGameParams = XElement.Load(Path.Combine(AppContext.BaseDirectory, "Content", gameParams + ".xml"));
            mActionGameParams = XElement.Load(Path.Combine(AppContext.BaseDirectory, "Content", actionGameParams + ".xml"));
            VoicePlayer = CReflectionHelper.Create<IVoicePlayer>((string)mGameParams.Attribute("VoicePlayer"));
        }

        internal static CActionGame Current { get; private set; }

        internal IVoicePlayer VoicePlayer { get; }

        internal string ProfileClass => (string)mGameParams.Attribute("Profile");

        internal XElement ActionGameParams => mActionGameParams;

        internal Games.CGameMode GameMode { get; set; }

        internal XElement Screen(string name) => mGameParams.Elements("Screen").FirstOrDefault(s => (string)s.Attribute("Name") == name)
            ?? throw new InvalidDataException("No screen in the data: " + name);

        internal void OpenFirstScreen() => LayerManager.OpenLayer((string)mGameParams.Attribute("FirstScreen"), null);

        internal void GamePurchased() => GameMode?.Level?.OnGamePurchased();

        /// <summary>Reads typed commands, one a line, until exit or the end of input.</summary>
        public void Run()
        {
            OpenFirstScreen();
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "exit")
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0 && !Command(words))
                {
                    Console.WriteLine("unknown command: {0}", line);
                }
            }
        }

        /// <summary>The local player, while the level's game mode is the top screen.</summary>
        private CCharacter Player => LayerManager.Top == GameMode ? GameMode?.Level?.GetLocalCharacter(0) : null;

        private static float Number(string text) => float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);

        private bool Command(string[] words)
        {
            CLayer top = LayerManager.Top;
            CCharacter player = Player;
            switch (words[0] + words.Length)
            {
                case "press2":
                    top?.Press(words[1]);
                    return true;
                case "spin3":
                    top?.Spin(words[1], (int)Number(words[2]));
                    return true;
                case "accept1":
                case "cancel1":
                case "y1":
                case "start1":
                    top?.OnButton(words[0]);
                    return true;
                case "walk3":
                    mWalk = new TVector2(Number(words[1]), Number(words[2]));
                    return true;
                case "look3":
                    mLook = new TVector2(Number(words[1]), Number(words[2]));
                    return true;
                case "run2":
                    mRun = words[1] == "on";
                    return true;
                case "fire2":
                    mFire = words[1] == "on";
                    return true;
                case "reload1":
                    (player?.ActiveWeapon as CWeapon)?.Reload();
                    return true;
                case "switch1":
                    player?.SwitchWeapon();
                    return true;
                case "camera1":
                    Bind(player, "Camera", null);
                    return true;
                case "wait2":
                    for (int frame = 0, frames = (int)Math.Round(Number(words[1]) * 30); frame < frames; frame++)
                    {
                        Frame();
                    }

                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Calls the local character's member that the data's Input element binds to the action.</summary>
        private void Bind(CCharacter player, string action, object value)
        {
            string member = (string)mGameParams.Element("Input")?.Attribute(action);
            if (player == null || member == null)
            {
                return;
            }

            PropertyInfo property = player.GetType().GetProperty(member);
            if (property != null)
            {
                property.SetValue(player, value);
            }
            else
            {
                player.GetType().GetMethod(member).Invoke(player, value == null ? null : new[] { value });
            }
        }

        private void Frame()
        {
            CLayer top = LayerManager.Top;
            CCharacter player = Player;
            if (player != null && GameMode.IsRunning)
            {
                Bind(player, "Run", mRun);
                Bind(player, "Walk", mWalk);
                Bind(player, "Look", mLook);
                (player.ActiveWeapon as CWeapon)?.SetTrigger(mFire && player.IsPlaying);
            }

            top?.OnStick(mWalk);
            LayerManager.ForEachOpenLayer(layer => layer.Update(FrameTime));
        }

        public void Dispose()
        {
        }
    }

    public class CLevelParams
    {
        internal readonly XElement mData;

        internal CLevelParams(XElement data, int index, bool isFinal)
        {
            mData = data;
            Index = index;
            IsFinal = isFinal;
        }

        internal int Index { get; }

        internal bool IsFinal { get; }

        public string LevelDescription => (string)mData.Attribute("Description");

        public string BotSpawnPoints => (string)mData.Attribute("BotSpawnPoints");

        public CPropertyParser GetCustomProperties() => new CPropertyParser(mData);
    }

    /// <summary>The results of a level: its entries, and what accept and cancel then do.</summary>
    public class CLevelResults : CDialogParams
    {
        public class TEntry
        {
            public string mPlayerName;
            public int mScore;
            public int mMaxScore;
            public TTime mTime;

            public TEntry(string playerName)
            {
                mPlayerName = playerName;
            }
        }

        private readonly List<TEntry> mEntries;

        internal CLevelResults(List<TEntry> entries, bool objectiveAchieved, CLevelParams level, ButtonCallback onAccept, ButtonCallback onCancel)
            : base(onAccept, onCancel)
        {
            mEntries = entries;
            ObjectiveAchieved = objectiveAchieved;
            IsFinalStage = level.IsFinal;
            LevelDescription = level.LevelDescription;
        }

        public int NumEntries => mEntries.Count;

        public TEntry GetEntry(int index) => mEntries[index];

        public bool ObjectiveAchieved { get; }

        public bool IsFinalStage { get; }

        public string LevelDescription { get; }
    }
}

namespace Engine.Games
{
    using System;
    using System.Linq;
    using System.Xml.Linq;
    using Engine.Games.Action;
    using Engine.Gui;
    using Engine.Gui.API;

    public class CLoadingScreen : CLayer
    {
        public CLoadingScreen(CLayerParams param) : base(param)
        {
        }
    }

    public class CExceptionHandler : IDisposable
    {
        private readonly Exception mException;

        public CExceptionHandler(Exception exception, Microsoft.Xna.Framework.PlayerIndex playerIndex, string fontName)
        {
            mException = exception;
        }

        public void Run() => Console.WriteLine("exception: {0}", mException);

        public void Dispose()
        {
        }
    }

    /// <summary>A game mode, opened as a screen: it plays the data's levels and takes the level's input.</summary>
    public class CGameMode : CLayer, IGameMode
    {
        public enum EState
        {
            Playing,
            Losing
        }

        private bool mPaused;

        public CGameMode(CLayerParams param) : base(param)
        {
        }

        internal CLevel Level { get; private set; }

        internal bool IsRunning => Level != null && !mPaused;

        internal override bool TakesInput => true;

        internal static int LevelCount => CActionGame.Current.ActionGameParams.Elements("Level").Count();

        protected void StartLevel(int index)
        {
            CActionGame.Current.GameMode = this;
            XElement data = CActionGame.Current.ActionGameParams.Elements("Level").ElementAt(index);
            Console.WriteLine("game mode {0}: level {1}", Name, index + 1);
            Level = CLevel.Load(new CLevelParams(data, index, index == LevelCount - 1), this);
        }

        public override void Update(TTime elapsed)
        {
            if (IsRunning)
            {
                Level.Frame(elapsed);
            }
        }

        internal override void OnButton(string button)
        {
            if (button == "start" && Level != null)
            {
                LayerManager.OpenLayer("PauseMenu", this);
            }
        }

        public void PauseLevel(bool pause)
        {
            if (Level != null && pause != mPaused)
            {
                mPaused = pause;
                Console.WriteLine("game mode {0}: {1}", Name, pause ? "paused" : "resumed");
                Level.Pause(pause);
            }
        }

        public void QuitLevel(bool saveProgress) => ToMainMenu();

        private void EndLevel()
        {
            Level?.Release();
            Level = null;
            LayerManager.CloseLayer("BlackScreen");
        }

        protected void ToMainMenu()
        {
            EndLevel();
            CloseThisLayer();
            CActionGame.Current.OpenFirstScreen();
        }

        /// <summary>Accept on the results: replays a lost level, else goes on as the game mode says.</summary>
        internal void OnResultsAccepted(bool success, int levelIndex)
        {
            if (!success)
            {
                LayerManager.CloseLayer("BlackScreen");
                Level.Replay();
            }
            else if (levelIndex + 1 < LevelCount && NextLevelAfterWin)
            {
                EndLevel();
                StartLevel(levelIndex + 1);
            }
            else
            {
                ToMainMenu();
            }
        }

        internal void OnResultsCanceled() => ToMainMenu();

        internal virtual bool NextLevelAfterWin => false;
    }

    /// <summary>Plays one level, then goes back to the main menu.</summary>
    public class CDemoGameMode : CGameMode
    {
        public class COpenParams
        {
            public int LevelIndex;
        }

        public CDemoGameMode(CLayerParams param) : base(param)
        {
        }

        protected override void OnOpen(object param) => StartLevel(((COpenParams)param).LevelIndex);
    }

    /// <summary>Plays the data's levels in order: from the first, or from LevelIndex when a saved game is resumed.</summary>
    public class CSinglePlayerGameMode : CGameMode
    {
        public class COpenParams
        {
            public bool ResumeSavedGame;
            public int LevelIndex;
        }

        public CSinglePlayerGameMode(CLayerParams param) : base(param)
        {
        }

        internal override bool NextLevelAfterWin => true;

        protected override void OnOpen(object param)
        {
            COpenParams openParams = (COpenParams)param;
            StartLevel(openParams.ResumeSavedGame ? Math.Min(openParams.LevelIndex, LevelCount - 1) : 0);
        }
    }
}
