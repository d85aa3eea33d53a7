/*
 * Links the options spinners to profile fields while the screen is open and unlinks them when it
 * closes. Each callback shown here works in two modes. When CopyFromProfile is set, it loads the
 * stored value into the spinner; otherwise it writes the spinner value into the profile and sets
 * SaveChanges. The shown callbacks set nothing when no profile is available.
 */
using Engine.Audio;
using Engine.Gui;
using Engine.Games.Action;

namespace Mummies
{
    public class COptionsScreen : COptionsMenu
    {
        #region Init/shutdown
        public COptionsScreen(CLayerParams param) : base(param)
        {
            // no-op
        }
        #endregion

        #region Methods
        protected override void OnOpen(object param)
        {
            // Callbacks are registered before base.OnOpen runs.
            RegisterSpinnerCallback("MusicVolume", OnMusicVolume);
            RegisterSpinnerCallback("SoundVolume", OnSoundVolume);
            RegisterSpinnerCallback("AutoReload", OnAutoReload);
            RegisterSpinnerCallback("InvertYAxis", OnInvertYAxis);
            RegisterSpinnerCallback("AimingSensitivityX", OnAimingSensitivityX);
            RegisterSpinnerCallback("AimingSensitivityY", OnAimingSensitivityY);
            RegisterSpinnerCallback("AimingAssistance", OnAimingAssistance);
            RegisterSpinnerCallback("Rumble", OnRumbleEnabled);

            base.OnOpen(param);
        }

        protected override void OnClose(bool closingAllLayers)
        {
            // Registering null removes each callback, so spinner changes after closing no longer
            // reach the profile.
            RegisterSpinnerCallback("MusicVolume", null);
            RegisterSpinnerCallback("SoundVolume", null);
            RegisterSpinnerCallback("AutoReload", null);
            RegisterSpinnerCallback("InvertYAxis", null);
            RegisterSpinnerCallback("AimingSensitivityX", null);
            RegisterSpinnerCallback("AimingSensitivityY", null);
            RegisterSpinnerCallback("AimingAssistance", null);
            RegisterSpinnerCallback("Rumble", null);

            base.OnClose(closingAllLayers);
        }

        private void OnAutoReload(CSpinner spinner, int spinnerValue)
        {
            // AutoReloading exists only on the game's own CProfileData, so the common profile is
            // cast; if the cast fails, the spinner is neither loaded nor saved.
            CProfileData profile = GetProfileData() as CProfileData;
            if (profile != null)
            {
                if (CopyFromProfile)
                {
                    // The profile value is used directly as the spinner index, so the stored
                    // numbers must match the spinner's option order.
                    spinner.CurrentIndex = profile.AutoReloading;
                }
                else
                {
                    profile.AutoReloading = spinnerValue;
                    SaveChanges = true;
                }
            }
        }

        private void OnInvertYAxis(CSpinner spinner, int spinnerValue)
        {
            CCommonProfileData profile = GetProfileData();
            if (profile != null)
            {
                if (CopyFromProfile)
                {
                    spinner.CurrentIndex = profile.InvertYAxis;
                }
                else
                {
                    profile.InvertYAxis = spinnerValue;
                    SaveChanges = true;
                }
            }
        }

        private void OnAimingSensitivityX(CSpinner spinner, int spinnerValue)
        {
            CCommonProfileData profile = GetProfileData();
            if (profile != null)
            {
                if (CopyFromProfile)
                {
                    spinner.CurrentIndex = profile.AimingSensitivityX;
                }
                else
                {
                    profile.AimingSensitivityX = spinnerValue;
                    SaveChanges = true;
                }
            }
        }

        private void OnAimingSensitivityY(CSpinner spinner, int spinnerValue)
        {
            CCommonProfileData profile = GetProfileData();
            if (profile != null)
            {
                if (CopyFromProfile)
                {
                    spinner.CurrentIndex = profile.AimingSensitivityY;
                }
                else
                {
                    profile.AimingSensitivityY = spinnerValue;
                    SaveChanges = true;
                }
            }
        }

        private void OnAimingAssistance(CSpinner spinner, int spinnerValue)
        {
            CCommonProfileData profile = GetProfileData();
            if (profile != null)
            {
                if (CopyFromProfile)
                {
                    spinner.CurrentIndex = profile.AimingAssistance;
                }
                else
                {
                    profile.AimingAssistance = spinnerValue;
                    SaveChanges = true;
                }
            }
        }
        #endregion
    }
}
