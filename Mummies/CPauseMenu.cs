/*
 * Pauses the level while the menu is open and resumes it on close, using the IGameMode passed as
 * the open parameter. The Quit button resumes the level, quits it and closes the menu. Without a
 * game mode, the menu opens and closes without touching the level.
 */
using Engine;
using Engine.Audio;
using Engine.Input;
using Engine.Gui;
using Engine.Games.Action;

namespace Mummies
{
    public class CPauseMenu : CMenu
    {        
        #region Fields
        private IGameMode mGameMode;
        #endregion

        #region Init/Shutdown
        public CPauseMenu(CLayerParams param) : base(param)
        {
            mGameMode = null;
        }

        protected override void OnOpen(object param)
        {
            mGameMode = param as IGameMode;
            if (mGameMode != null)
            {
                mGameMode.PauseLevel(true);
            }

            RegisterButtonCallback("Quit", OnQuit);
            
            base.OnOpen(null);
        }

        protected override void OnClose(bool closingAllLayers)
        {
            RegisterButtonCallback("Quit", null);
            
            if (mGameMode != null)
            {
                mGameMode.PauseLevel(false);
            }
            mGameMode = null;

            base.OnClose(closingAllLayers);
        }
        #endregion

        #region Methods
        private void OnQuit()
        {
            if (mGameMode != null)
            {
                // The level is resumed before it is quit, so it does not stay paused.
                mGameMode.PauseLevel(false);
                mGameMode.QuitLevel(false);
            }
            CloseThisLayer();
        }
        #endregion
    }
}
