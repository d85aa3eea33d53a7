/*
 * Configures the shared score board layer's scroll speed, row formats and label, and maps its
 * arrow and title hooks to named windows. Accept behaves like cancel, the Y button switches
 * between local and global scores, and closing the board forces a garbage collection.
 */
using System;
using Engine;
using Engine.Audio;
using Engine.Input;
using Engine.Gui;
using Engine.Games;

namespace Mummies
{
    public class CScoreBoardScreen : CScoreBoardLayer
    {
        #region Init/Shutdown
        public CScoreBoardScreen(CLayerParams param) : base(param)
        {
            ScrollingDelay = TTime.FromMilliseconds(70);
            // Rows show the rank right-aligned in 3 characters, the name left-aligned in 16, and
            // the score right-aligned in 9.
            ScoreDisplayFormat = "{0,3}   {1,-16}   {2,9}";
            TimeDisplayFormat = "{0,3}   {1,-16}   {2}";
            ScoreBoardDescriptionLabel = "Description";
        }

        protected override void OnOpen(object param)
        {
            base.OnOpen(param);
        }

        protected override void OnClose(bool closingAllLayers)
        {
            base.OnClose(closingAllLayers);
            System.GC.Collect();
        }
        #endregion

        #region Methods
        public override void Update(TTime elapsed)
        {
            base.Update(elapsed);
        }

        protected override void OnAccept(TAction action, EControllerId controllerId)
        {
            // Accept does the same as cancel, so either button leaves the board.
            OnCancel(action, controllerId);
        }

        protected override void OnYButtonPressed(TAction action, EControllerId controllerId)
        {
            base.OnYButtonPressed(action, controllerId);
            ToggleLocalGlobal();
        }

        protected override void ShowUpArrow(bool show)
        {
            HideWindow("UpArrow", !show);
        }

        protected override void ShowDownArrow(bool show)
        {
            HideWindow("DownArrow", !show);
        }

        protected override void UpdateTitle(bool showingGlobal)
        {
            // Exactly one title and one toggle prompt from each pair are visible: the global title
            // goes with the prompt to switch to local, and the local title with the prompt to
            // switch to global.
            HideWindow("GlobalTitle", !showingGlobal);
            HideWindow("LocalTitle", showingGlobal);
            HideWindow("ToggleLocal", !showingGlobal);
            HideWindow("ToggleGlobal", showingGlobal);
        }
        #endregion
    }
}
