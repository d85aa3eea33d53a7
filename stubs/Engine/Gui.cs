// Stand-in for the game engine's screens (namespaces Engine.Gui, Engine.Gui.API): layers that print
// what they would show, one line a change, and take the typed commands as gamepad input.
namespace Engine.Gui
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Engine.Audio;
    using Engine.Games.Action;
    using Engine.Input;
    using Microsoft.Xna.Framework;

    /// <summary>A screen's data: its name, class, windows, buttons, spinners and custom properties.</summary>
    public class CLayerParams
    {
        internal readonly XElement mData;

        internal CLayerParams(XElement data)
        {
            mData = data;
        }

        internal string Name => (string)mData.Attribute("Name");

        internal CPropertyParser Properties => new CPropertyParser(mData);
    }

    public class CWindow
    {
        private readonly string mName;
        private bool mVisible = true;

        internal CWindow(string name)
        {
            mName = name;
        }

        internal string Text { get; set; }

        public Vector2 Position { get; set; }

        public bool Visible
        {
            get => mVisible;
            set
            {
                if (mVisible != value)
                {
                    Console.WriteLine("{0} {1}", value ? "shown" : "hidden", mName);
                }

                mVisible = value;
            }
        }
    }

    public delegate void ButtonCallback();

    public delegate void SpinnerCallback(CSpinner spinner, int spinnerValue);

    /// <summary>The base of every screen.</summary>
    public class CLayer
    {
        internal readonly CLayerParams mParams;
        internal readonly Dictionary<string, CWindow> mWindows = new Dictionary<string, CWindow>();
        internal object mOpenParam;

        public CLayer(CLayerParams param)
        {
            mParams = param;
            foreach (string name in (param.Properties.GetStringProperty("Windows") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                mWindows[name] = new CWindow(param.Name + "." + name);
            }
        }

        internal string Name => mParams.Name;

        /// <summary>Whether the typed gamepad commands reach this screen when it is the top one.</summary>
        internal virtual bool TakesInput => false;

        internal void Open(object param)
        {
            mOpenParam = param;
            OnOpen(param);
            string voice = mParams.Properties.GetStringProperty("Voice");
            if (voice != null)
            {
                CActionGame.Current.VoicePlayer.Play(voice);
            }
        }

        internal void Close(bool closingAllLayers) => OnClose(closingAllLayers);

        internal void GamePurchased() => OnGamePurchased();

        protected virtual void OnOpen(object param)
        {
        }

        protected virtual void OnClose(bool closingAllLayers)
        {
        }

        public virtual void Update(TTime elapsed)
        {
        }

        protected virtual void OnGamePurchased()
        {
        }

        public CWindow GetWindow(string name) => mWindows.TryGetValue(name, out CWindow window) ? window : null;

        public void HideWindow(string name, bool hide)
        {
            CWindow window = GetWindow(name);
            if (window != null)
            {
                window.Visible = !hide;
            }
        }

        public void ChangeLabelText(string name, string text)
        {
            CWindow window = GetWindow(name);
            if (window != null && window.Text != text)
            {
                window.Text = text;
                Console.WriteLine("label {0}.{1}: {2}", Name, name, text);
            }
        }

        public void CloseThisLayer() => API.LayerManager.CloseLayer(this);

        internal virtual void Press(string button) => Console.WriteLine("no button {0}", button);

        internal virtual void Spin(string spinner, int index) => Console.WriteLine("no spinner {0}", spinner);

        internal virtual void OnButton(string button)
        {
        }

        internal virtual void OnStick(TVector2 stick)
        {
        }
    }

    public class CMenu : CLayer
    {
        private readonly Dictionary<string, ButtonCallback> mCallbacks = new Dictionary<string, ButtonCallback>();

        public CMenu(CLayerParams param) : base(param)
        {
        }

        internal override bool TakesInput => true;

        public void RegisterButtonCallback(string name, ButtonCallback callback) => mCallbacks[name] = callback;

        public void ClearFocus()
        {
        }

        public void ResetFocus()
        {
        }

        /// <summary>A visible button runs its callback, else opens the screen that the data names as its target.</summary>
        internal override void Press(string button)
        {
            CWindow window = GetWindow(button);
            string target = mParams.mData.Elements("Button").Where(b => (string)b.Attribute("Name") == button).Select(b => (string)b.Attribute("Target")).FirstOrDefault();
            mCallbacks.TryGetValue(button, out ButtonCallback callback);
            if (window == null || !window.Visible || (callback == null && target == null))
            {
                base.Press(button);
            }
            else if (callback != null)
            {
                callback();
            }
            else
            {
                API.LayerManager.OpenLayer(target, null);
            }
        }

        /// <summary>B closes a menu that was opened over another.</summary>
        internal override void OnButton(string button)
        {
            if (button == "cancel" && API.LayerManager.CountOpen > 1)
            {
                CloseThisLayer();
            }
        }
    }

    public class CSpinner
    {
        private readonly string mName;
        private int mIndex = -1;

        internal CSpinner(string name, int count)
        {
            mName = name;
            Count = count;
        }

        internal int Count { get; }

        internal SpinnerCallback Callback { get; set; }

        public int CurrentIndex
        {
            get => mIndex;
            set
            {
                if (mIndex != value)
                {
                    Console.WriteLine("spinner {0} = {1}", mName, value);
                }

                mIndex = value;
            }
        }
    }

    /// <summary>An options menu whose spinners are loaded from and stored to the player's profile.</summary>
    public class COptionsMenu : CMenu
    {
        private readonly Dictionary<string, CSpinner> mSpinners = new Dictionary<string, CSpinner>();

        public COptionsMenu(CLayerParams param) : base(param)
        {
            foreach (XElement spinner in param.mData.Elements("Spinner"))
            {
                string name = (string)spinner.Attribute("Name");
                mSpinners[name] = new CSpinner(param.Name + "." + name, (int)spinner.Attribute("Values"));
            }
        }

        protected bool CopyFromProfile { get; private set; }

        protected bool SaveChanges { get; set; }

        protected CCommonProfileData GetProfileData() => Input.API.ControllerManager.GetProfileData<CCommonProfileData>(0);

        public void RegisterSpinnerCallback(string name, SpinnerCallback callback)
        {
            if (mSpinners.TryGetValue(name, out CSpinner spinner))
            {
                spinner.Callback = callback;
            }
        }

        protected override void OnOpen(object param)
        {
            CopyFromProfile = true;
            foreach (CSpinner spinner in mSpinners.Values)
            {
                spinner.Callback?.Invoke(spinner, spinner.CurrentIndex);
            }

            CopyFromProfile = false;
            SaveChanges = false;
        }

        protected override void OnClose(bool closingAllLayers)
        {
            if (SaveChanges)
            {
                GetProfileData()?.Save();
            }
        }

        internal override void Spin(string name, int index)
        {
            if (!mSpinners.TryGetValue(name, out CSpinner spinner) || index < 0 || index >= spinner.Count)
            {
                base.Spin(name, index);
                return;
            }

            spinner.CurrentIndex = index;
            spinner.Callback?.Invoke(spinner, index);
        }

        protected void OnMusicVolume(CSpinner spinner, int spinnerValue) => Copy(spinner, spinnerValue, p => p.MusicVolume, (p, v) => p.MusicVolume = v);

        protected void OnSoundVolume(CSpinner spinner, int spinnerValue) => Copy(spinner, spinnerValue, p => p.SoundVolume, (p, v) => p.SoundVolume = v);

        protected void OnRumbleEnabled(CSpinner spinner, int spinnerValue) => Copy(spinner, spinnerValue, p => p.Rumble, (p, v) => p.Rumble = v);

        private void Copy(CSpinner spinner, int spinnerValue, Func<CCommonProfileData, int> get, Action<CCommonProfileData, int> set)
        {
            CCommonProfileData profile = GetProfileData();
            if (profile != null && CopyFromProfile)
            {
                spinner.CurrentIndex = get(profile);
            }
            else if (profile != null)
            {
                set(profile, spinnerValue);
                SaveChanges = true;
            }
        }
    }

    public class CDialogParams
    {
        internal readonly ButtonCallback mOnAccept;
        internal readonly ButtonCallback mOnCancel;

        public CDialogParams(ButtonCallback onAccept, ButtonCallback onCancel)
        {
            mOnAccept = onAccept;
            mOnCancel = onCancel;
        }
    }

    /// <summary>A dialog: accept or cancel closes it and runs the matching callback of its CDialogParams.</summary>
    public class CDialog : CLayer
    {
        public CDialog(CLayerParams param) : base(param)
        {
        }

        internal override bool TakesInput => true;

        internal override void OnButton(string button)
        {
            if (button == "accept" || button == "cancel")
            {
                CDialogParams param = mOpenParam as CDialogParams;
                CloseThisLayer();
                (button == "accept" ? param?.mOnAccept : param?.mOnCancel)?.Invoke();
            }
        }
    }

    /// <summary>A splash screen that closes after the time its data gives (Time, in seconds) or on accept.</summary>
    public class CSkippableSplashScreen : CLayer
    {
        private TTime mTime;

        public CSkippableSplashScreen(CLayerParams param) : base(param)
        {
        }

        public bool PollActiveControllersOnly { get; set; }

        internal override bool TakesInput => true;

        public override void Update(TTime elapsed)
        {
            mTime += elapsed;
            if (mTime.FloatSeconds >= mParams.Properties.GetFloatProperty("Time"))
            {
                CloseThisLayer();
            }
        }

        internal override void OnButton(string button)
        {
            if (button == "accept" || button == "start")
            {
                CloseThisLayer();
            }
        }
    }

    /// <summary>
    /// A scoreboard: the local or the global board of the GameModeId and StageId in its data, Rows
    /// lines at a time, scrolled with the stick.
    /// </summary>
    public class CScoreBoardLayer : CLayer
    {
        private bool mShowingGlobal;
        private List<Games.API.ScoreBoardManager.TScore> mScores;
        private int mFirstRow;
        private TTime mSinceScroll;

        public CScoreBoardLayer(CLayerParams param) : base(param)
        {
        }

        public TTime ScrollingDelay { get; set; }

        public string ScoreDisplayFormat { get; set; }

        public string TimeDisplayFormat { get; set; }

        public string ScoreBoardDescriptionLabel { get; set; }

        internal override bool TakesInput => true;

        protected override void OnOpen(object param)
        {
            mShowingGlobal = false;
            UpdateTitle(false);
            ChangeLabelText(ScoreBoardDescriptionLabel, mParams.Properties.GetStringProperty("Description"));
            ReadScores();
        }

        public void ToggleLocalGlobal()
        {
            mShowingGlobal = !mShowingGlobal;
            mFirstRow = 0;
            UpdateTitle(mShowingGlobal);
            ReadScores();
        }

        protected virtual void UpdateTitle(bool showingGlobal)
        {
        }

        protected virtual void ShowUpArrow(bool show)
        {
        }

        protected virtual void ShowDownArrow(bool show)
        {
        }

        protected virtual void OnAccept(TAction action, EControllerId controllerId)
        {
        }

        protected virtual void OnCancel(TAction action, EControllerId controllerId) => CloseThisLayer();

        protected virtual void OnYButtonPressed(TAction action, EControllerId controllerId)
        {
        }

        internal override void OnButton(string button)
        {
            TAction action = new TAction(button);
            if (button == "accept")
            {
                OnAccept(action, EControllerId.Player1);
            }
            else if (button == "cancel")
            {
                OnCancel(action, EControllerId.Player1);
            }
            else if (button == "y")
            {
                OnYButtonPressed(action, EControllerId.Player1);
            }
        }

        private void ReadScores()
        {
            mScores = Games.API.ScoreBoardManager.GetScores(
                mShowingGlobal, mParams.Properties.GetIntProperty("GameModeId"), mParams.Properties.GetIntProperty("StageId"));
            ShowRows();
        }

        private void ShowRows()
        {
            var scores = mScores;
            int rows = mParams.Properties.GetIntProperty("Rows");
            for (int i = 0; i < rows; i++)
            {
                int rank = mFirstRow + i;
                ChangeLabelText("Row" + i, rank < scores.Count ? string.Format(ScoreDisplayFormat, rank + 1, scores[rank].mName, scores[rank].mScore) : "");
            }

            ShowUpArrow(mFirstRow > 0);
            ShowDownArrow(mFirstRow + rows < scores.Count);
        }

        /// <summary>A held stick scrolls one row every ScrollingDelay.</summary>
        internal override void OnStick(TVector2 stick)
        {
            mSinceScroll += CActionGame.FrameTime;
            int step = stick.Y < -0.5f ? 1 : stick.Y > 0.5f ? -1 : 0;
            int last = Math.Max(mScores.Count - mParams.Properties.GetIntProperty("Rows"), 0);
            if (step != 0 && mSinceScroll >= ScrollingDelay && mFirstRow + step >= 0 && mFirstRow + step <= last)
            {
                mSinceScroll = new TTime();
                mFirstRow += step;
                ShowRows();
            }
        }
    }
}

namespace Engine.Gui.API
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Engine.Games.Action;

    /// <summary>Opens the data's screens by name, each as the class that the data names; the last opened is on top.</summary>
    public static class LayerManager
    {
        private static readonly List<CLayer> sLayers = new List<CLayer>();

        internal static int CountOpen => sLayers.Count;

        internal static CLayer Top => sLayers.LastOrDefault(l => l.TakesInput);

        internal static void Reset() => sLayers.Clear();

        internal static void ForEachOpenLayer(Action<CLayer> action) => sLayers.ToList().ForEach(action);

        public static CLayer OpenLayer(string name, object param)
        {
            XElement data = CActionGame.Current.Screen(name);
            CLayer layer = CReflectionHelper.Create<CLayer>((string)data.Attribute("Class"), new CLayerParams(data));
            sLayers.Add(layer);
            Console.WriteLine("open {0}", name);
            layer.Open(param);
            return layer;
        }

        public static void CloseLayer(string name)
        {
            CLayer layer = sLayers.LastOrDefault(l => l.Name == name);
            if (layer != null)
            {
                CloseLayer(layer);
            }
        }

        internal static void CloseLayer(CLayer layer)
        {
            if (sLayers.Remove(layer))
            {
                Console.WriteLine("close {0}", layer.Name);
                layer.Close(false);
            }
        }
    }
}
