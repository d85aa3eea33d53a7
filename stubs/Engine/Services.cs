// Stand-in for the game engine's input, profiles, scoreboards and sound: the console is the one
// controller, profiles and the local scoreboard are files in the save folder, the global scoreboard
// (an online service) is kept in memory, and sounds are printed.
namespace Engine.Input
{
    using System;

    public enum EControllerId
    {
        Player1
    }

    public struct TAction
    {
        internal readonly string mName;

        internal TAction(string name)
        {
            mName = name;
        }
    }

    public interface IController
    {
        int PlayerIndex { get; }

        bool CanPurchase { get; }

        float LeftMotorVibrationAmount { set; }

        TTime LeftMotorVibrationTimer { set; }

        float RightMotorVibrationAmount { set; }

        TTime RightMotorVibrationTimer { set; }
    }

    /// <summary>The console's controller. No sign-in service is here, so it cannot purchase; a rumble change is printed.</summary>
    internal class CConsoleController : IController
    {
        private float mLeft;
        private float mRight;

        public int PlayerIndex => 0;

        public bool CanPurchase => false;

        public float LeftMotorVibrationAmount { set => Rumble("left", ref mLeft, value); }

        public TTime LeftMotorVibrationTimer { set { } }

        public float RightMotorVibrationAmount { set => Rumble("right", ref mRight, value); }

        public TTime RightMotorVibrationTimer { set { } }

        private static void Rumble(string motor, ref float amount, float value)
        {
            if (amount != value)
            {
                Console.WriteLine("rumble {0} {1}", motor, value);
            }

            amount = value;
        }
    }
}

namespace Engine.Input.API
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Engine.Games.Action;

    public static class ControllerManager
    {
        private static readonly IController sController = new CConsoleController();
        private static readonly Dictionary<int, CCommonProfileData> sProfiles = new Dictionary<int, CCommonProfileData>();

        internal static string PlayerName => "Player1";

        /// <summary>The save folder: the setting MUMMIES_SAVES, else the folder Saves beside the program.</summary>
        internal static string SaveFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("MUMMIES_SAVES") ?? Path.Combine(AppContext.BaseDirectory, "Saves");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        internal static void Reset() => sProfiles.Clear();

        public static IController GetActiveController(int index) => sController;

        public static IController GetController(int id) => sController;

        /// <summary>The player's profile, of the profile class that the data names, loaded from its file once.</summary>
        public static T GetProfileData<T>(int id) where T : CCommonProfileData
        {
            if (!sProfiles.TryGetValue(id, out CCommonProfileData profile))
            {
                profile = CReflectionHelper.Create<CCommonProfileData>(CActionGame.Current.ProfileClass, PlayerName);
                profile.mPath = Path.Combine(SaveFolder, "Profile" + id + ".sav");
                profile.Load();
                sProfiles[id] = profile;
            }

            return profile as T;
        }
    }
}

namespace Engine.Games.Action
{
    using System;
    using System.IO;

    /// <summary>The settings common to every game, saved before the game's own data.</summary>
    public class CCommonProfileData
    {
        internal string mPath;

        public CCommonProfileData(string userName)
        {
            UserName = userName;
            AimingAssistance = 1;
            Rumble = 1;
            MusicVolume = 8;
            SoundVolume = 8;
        }

        public string UserName { get; }

        public int InvertYAxis { get; set; }

        public int AimingSensitivityX { get; set; }

        public int AimingSensitivityY { get; set; }

        public int AimingAssistance { get; set; }

        public int Rumble { get; set; }

        public int MusicVolume { get; set; }

        public int SoundVolume { get; set; }

        public bool YAxisInverted => InvertYAxis == 1;

        public bool AimingAssistanceEnabled => AimingAssistance == 1;

        public bool RumbleEnabled => Rumble == 1;

        protected virtual void SaveData(BinaryWriter writer)
        {
        }

        protected virtual void LoadData(BinaryReader reader)
        {
        }

        internal void Save()
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(mPath)))
            {
                foreach (int value in new[] { InvertYAxis, AimingSensitivityX, AimingSensitivityY, AimingAssistance, Rumble, MusicVolume, SoundVolume })
                {
                    writer.Write(value);
                }

                SaveData(writer);
            }

            Console.WriteLine("profile saved");
        }

        internal void Load()
        {
            if (File.Exists(mPath))
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(mPath)))
                {
                    InvertYAxis = reader.ReadInt32();
                    AimingSensitivityX = reader.ReadInt32();
                    AimingSensitivityY = reader.ReadInt32();
                    AimingAssistance = reader.ReadInt32();
                    Rumble = reader.ReadInt32();
                    MusicVolume = reader.ReadInt32();
                    SoundVolume = reader.ReadInt32();
                    LoadData(reader);
                }
            }
        }
    }
}

namespace Engine.Games.API
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Engine.Input.API;

    /// <summary>The local board is a file in the save folder; the global board, an online service, lives in memory.</summary>
    public static class ScoreBoardManager
    {
        internal struct TScore
        {
            public int mGameModeId;
            public int mStageId;
            public string mName;
            public int mScore;
        }

        private static readonly List<TScore> sGlobalScores = new List<TScore>();

        private static string LocalFile => Path.Combine(ControllerManager.SaveFolder, "LocalScores.txt");

        internal static void Reset() => sGlobalScores.Clear();

        public static void InsertGlobalScore(int gameModeId, int stageId, string name, int score)
        {
            sGlobalScores.Add(new TScore { mGameModeId = gameModeId, mStageId = stageId, mName = name, mScore = score });
            Console.WriteLine("global score {0} {1}", name, score);
        }

        public static void InsertLocalScore(int gameModeId, int stageId, string name, int score)
        {
            File.AppendAllLines(LocalFile, new[] { string.Join("\t", gameModeId, stageId, name, score) });
            Console.WriteLine("local score {0} {1}", name, score);
        }

        /// <summary>The board's scores, highest first.</summary>
        internal static List<TScore> GetScores(bool global, int gameModeId, int stageId)
        {
            IEnumerable<TScore> scores = global ? sGlobalScores : !File.Exists(LocalFile) ? new TScore[0] : File.ReadAllLines(LocalFile)
                .Select(line => line.Split('\t'))
                .Select(f => new TScore { mGameModeId = int.Parse(f[0]), mStageId = int.Parse(f[1]), mName = f[2], mScore = int.Parse(f[3]) });
            return scores.Where(s => s.mGameModeId == gameModeId && s.mStageId == stageId).OrderByDescending(s => s.mScore).ToList();
        }
    }
}

namespace Engine.Audio
{
    using System;

    public interface IVoicePlayer
    {
        void Play(string sampleName);

        void Play(string sampleName, float pan);
    }

    /// <summary>A 3D sound source: each play is printed with its position and lasts half a second.</summary>
    public class CSource
    {
        private static readonly TTime sLength = TTime.FromMilliseconds(500);
        private readonly string mSample;
        private TTime mPlayed;

        internal CSource(string sample)
        {
            mSample = sample;
            mPlayed = sLength;
            StoppedTime = TTime.FromMilliseconds(60000);
        }

        public TVector3 Position { get; set; }

        public bool IsStopped => mPlayed >= sLength;

        public TTime StoppedTime { get; private set; }

        public void Play()
        {
            mPlayed = new TTime();
            Console.WriteLine("sound {0} at {1}", mSample, Position);
        }

        public void Stop() => mPlayed = sLength;

        internal void Update(TTime elapsed)
        {
            if (IsStopped)
            {
                StoppedTime += elapsed;
            }
            else
            {
                mPlayed += elapsed;
                StoppedTime = new TTime();
            }
        }
    }
}

namespace Engine.Audio.API
{
    using System;

    public static class SoundPlayer
    {
        public static void PlaySound(string name) => Console.WriteLine("sound {0}", name);

        public static void PlaySound(string name, float pan) => Console.WriteLine("sound {0} pan {1}", name, pan);
    }
}
