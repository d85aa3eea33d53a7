/*
 * Plays voice samples by name through the engine's sound player, with an optional pan value passed
 * on unchanged.
 */
using Engine;
using Engine.Audio;
using Engine.Games.Action;

namespace Mummies
{
    public class CVoicePlayer : IVoicePlayer
    {
        #region Init/shutdown
        public CVoicePlayer()
        {
            // no-op
        }
        #endregion

        #region Methods: IVoicePlayer overrides
        public void Play(string sampleName)
        {
            Engine.Audio.API.SoundPlayer.PlaySound(sampleName);
        }

        public void Play(string sampleName, float pan)
        {
            Engine.Audio.API.SoundPlayer.PlaySound(sampleName, pan);
        }
        #endregion
    }
}
