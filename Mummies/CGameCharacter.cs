namespace Mummies
{
	using System.Collections.Generic;
	using Engine;
	using Engine.Audio;
	using Engine.Games.Action;

	/// <summary>
	/// Base of the game's characters: sounds by ESoundId, played at a position after a delay.
	/// </summary>
	public class CGameCharacter : CCharacter
	{
		private Dictionary<ESoundId, TTime> mSoundDelays;
		private Dictionary<ESoundId, TVector3> mSoundPositions;

		/// <summary>
		/// Constructor.
		/// </summary>
		public CGameCharacter(CCharacterParams param)
			: base(param)
		{
			mSoundDelays = new Dictionary<ESoundId, TTime>();
			mSoundPositions = new Dictionary<ESoundId, TVector3>();
		}

		/// <summary>
		/// Play a sound at a position after a delay, unless it is already playing or waiting to.
		/// </summary>
		protected void PlaySound3D(ESoundId soundId, TTime delay, TVector3 position)
		{
			CSource source = GetSoundSource((int)soundId);
			if (source != null && source.IsStopped && !mSoundDelays.ContainsKey(soundId))
			{
				mSoundDelays[soundId] = delay;
				mSoundPositions[soundId] = position;
				PlayDueSounds(new TTime());
			}
		}

		/// <summary>
		/// Stop a sound, and drop it if it is waiting to play.
		/// </summary>
		protected void StopSound(ESoundId soundId)
		{
			mSoundDelays.Remove(soundId);
			CSource source = GetSoundSource((int)soundId);
			if (source != null)
			{
				source.Stop();
			}
		}

		/// <summary>
		/// Count down the waiting sounds and play those that are due.
		/// </summary>
		private void PlayDueSounds(TTime elapsed)
		{
			foreach (ESoundId soundId in new List<ESoundId>(mSoundDelays.Keys))
			{
				TTime delay = mSoundDelays[soundId] - elapsed;
				mSoundDelays[soundId] = delay;
				if (!delay.IsPositive)
				{
					mSoundDelays.Remove(soundId);
					CSource source = GetSoundSource((int)soundId);
					source.Position = mSoundPositions[soundId];
					source.Play();
				}
			}
		}

		/// <summary>
		/// Called periodically to update the character.
		/// </summary>
		public override void Update(TTime elapsed)
		{
			base.Update(elapsed);
			PlayDueSounds(elapsed);
		}
	}
}
