/*
 * Fills the loading screen from the CLevelParams passed when it opens: the level description, plus
 * one icon for each weapon named in the level's PlayerWeapons property. A BlackScreen layer is
 * opened with it and closed again when the loading screen closes.
 */
using Engine;
using Engine.Audio;
using Engine.Games;
using Engine.Games.Action;
using Engine.Gui;

namespace Mummies
{
    public class CLoadingScreen : Engine.Games.CLoadingScreen
    {
        #region Init/shutdown
        public CLoadingScreen(CLayerParams param) : base(param)
        {
            // no-op
        }
        #endregion

        #region Methods: CLayer overrides
        protected override void OnOpen(object param)
        {
            base.OnOpen(param);

            CLevelParams levelParams = param as CLevelParams;
            string welcomeText = (levelParams != null) ? levelParams.LevelDescription : "";
            ChangeLabelText("LevelDescription", welcomeText);

            string[] weaponNames = (levelParams != null) ? levelParams.GetCustomProperties().GetStringArrayProperty("PlayerWeapons") : null;
            // All six weapon windows are hidden first, so only the weapons listed for this level
            // are left visible.
            HideWindow("Pistol", true);
            HideWindow("MP5", true);
            HideWindow("AK47", true);
            HideWindow("JackHammer", true);
            HideWindow("L85", true);
            HideWindow("M249", true);
            for (int i = 0, count = (weaponNames != null) ? weaponNames.Length : 0; i < count; i++)
            {
                ShowWeaponIcon(weaponNames[i], i, count);
            }

            Engine.Gui.API.LayerManager.OpenLayer("BlackScreen", null);
        }

        protected override void OnClose(bool closingAllLayers)
        {
            base.OnClose(closingAllLayers);
            Engine.Gui.API.LayerManager.CloseLayer("BlackScreen");
        }
        #endregion

        #region Methods
        /// <summary>
        /// Weapon names that match no window are skipped. A single icon is centred at x 440;
        /// otherwise icons are 400 apart from x 240, so two icons sit at 240 and 640, all at y 310.
        /// </summary>
        private void ShowWeaponIcon(string name, int index, int count)
        {
            CWindow weaponWindow = GetWindow(name);
            if (weaponWindow != null)
            {
                TVector2 pos = new TVector2(0f, 310f);
                pos.X = (count == 1) ? 440 : 240 + index * 400;
                weaponWindow.Position = pos.ToXnaVector2();
                weaponWindow.Visible = true;
            }
        }
        #endregion
    }
}
