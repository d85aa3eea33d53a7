/*
 * Shows the end-of-level dialog from a CLevelResults passed as the open parameter and, in the full
 * version, also opens the epilogue after the final stage is won. It toggles the completed and
 * game-over windows and fills its labels from the first results entry only. Any other parameter
 * opens the dialog without filling it.
 */
using Engine;
using Engine.Audio;
using Engine.Input;
using Engine.Logic;
using Engine.Gui;
using Engine.Games.Action;

namespace Mummies
{
    public class CLevelResultsDialog : CDialog
    {
        #region Init/shutdown
        public CLevelResultsDialog(CLayerParams param) : base(param)
        {
            // no-op
        }
        #endregion

        #region Overrides: CLayer
        protected override void OnOpen(object param)
        {
            // The base class always receives null; the results object is only used by this class.
            base.OnOpen(null);
            CLevelResults levelResults = param as CLevelResults;
            if (levelResults != null)
            {
                if (levelResults.IsFinalStage && levelResults.ObjectiveAchieved && !CPlatform.IsDemoVersion)
                {
                    Engine.Gui.API.LayerManager.OpenLayer("Epilogue", null);
                }
                ShowResults(levelResults);
                PlaySounds(levelResults);
            }
        }

        protected override void OnClose(bool closingAllLayers)
        {
            base.OnClose(closingAllLayers);
        }
        #endregion

        #region Methods
        private void PlaySounds(CLevelResults results)
        {
            // no-op
        }

        private void ShowResults(CLevelResults results)
        {
            bool levelCompleted = results.ObjectiveAchieved;

            ChangeLabelText("Description", results.LevelDescription);
            HideWindow("LevelCompleted", !levelCompleted);
            HideWindow("GameOver", levelCompleted);

            if (results.NumEntries > 0)
            {
                CLevelResults.TEntry player0Entry = results.GetEntry(0);

                ChangeLabelText("Gamertag", player0Entry.mPlayerName);

                int min, sec, mil;
                player0Entry.mTime.GetAsStopWatch(out min, out sec, out mil);
                // With min 3 and sec 7 the text reads "   Level time:  3m07s"; the minutes are
                // padded to width 2 and the seconds always show two digits.
                ChangeLabelText("LevelTime", string.Format("   Level time: {0,2}m{1,2:D2}s", min, sec));
                ChangeLabelText("LevelScore", string.Format("  Level score: {0,6}", player0Entry.mScore));
                // The total score label shows the entry's mMaxScore, right-aligned in six
                // characters like the level score.
                ChangeLabelText("TotalScore", string.Format("  Total score: {0,6}", player0Entry.mMaxScore));
            }
        }
        #endregion
    }
}
