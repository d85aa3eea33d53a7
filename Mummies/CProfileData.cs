/*
 * Keeps a player's auto-reload flag, unlocked level count and per-level scores, and writes them to
 * and reads them from a binary stream. SaveData and LoadData share one layout: the auto-reload
 * int, the unlocked-levels int, a score count, then that many int scores. InitLevelScores must run
 * with a positive count before SetLevelScore, or the score is dropped. GetTotalScore sums whatever
 * scores are held.
 */
namespace Mummies
{
	using System.IO;
	using Engine;
    using Engine.Input.API;
	using Engine.Games.Action;

	/// <summary>
	/// Class that stores data for each defined player.
	/// </summary>
	public class CProfileData : CCommonProfileData
	{
		private int[] mLevelScores;

		public int AutoReloading
		{
            get;
            set;
		}

		public int UnlockedLevels
		{
			get;
			set;
		}

		#region Accesors.

		/// <summary>
		/// Check if the auto-reloading feature is enabled.
		/// </summary>
		public bool AutoReloadingEnabled
		{
			// Any stored value other than 1, including 0, reads as disabled.
			get { return AutoReloading == 1; }
		}

		#endregion

		#region Methods.

        /// <summary>
        /// Constructor.
        /// </summary>
        public CProfileData(string userName)
			: base(userName)
		{
			mLevelScores = null;
			AutoReloading = 1;
			UnlockedLevels = 1;
		}

		public void InitLevelScores(int levelCount)
		{
			if (levelCount > 0)
			{
				// The array is rebuilt only when the count changes, so repeating the same count
				// keeps the existing scores, while a new count zeroes all of them.
				if (mLevelScores == null || mLevelScores.Length != levelCount)
				{
					mLevelScores = new int[levelCount];
				}
			}
		}

		public void SetLevelScore(int levelIndex, int score)
		{
			if (mLevelScores != null && levelIndex >= 0 && levelIndex < mLevelScores.Length)
			{
				mLevelScores[levelIndex] = score;
			}
		}

		/// <summary>
		/// Clear all the level scores.
		/// </summary>
		public void ClearLevelScores()
		{
			// The score array keeps its length; only its values return to zero.
			UnlockedLevels = 1;
			if (mLevelScores != null)
			{
				for (int i = 0; i < mLevelScores.Length; ++i)
				{
					mLevelScores[i] = 0;
				}
			}
		}

		/// <summary>
		/// Load/Save methods.
		/// </summary>
		override protected void SaveData(BinaryWriter writer)
		{
			if (writer != null)
			{
				writer.Write(AutoReloading);
				writer.Write(UnlockedLevels);
				if (mLevelScores != null)
				{
					int numLevels = mLevelScores.Length;
					writer.Write(numLevels);
					for (int i = 0; i < numLevels; ++i)
					{
						writer.Write(mLevelScores[i]);
					}
				}
				else
				{
					// A null array is saved as a zero count, which LoadData reads back without
					// touching its array.
					writer.Write(0);
				}
			}
		}

		/// <summary>
		/// Load/Save methods.
		/// </summary>
		override protected void LoadData(BinaryReader reader)
		{
			if (reader != null)
			{
				AutoReloading = reader.ReadInt32();
				UnlockedLevels = reader.ReadInt32();
				int numLevels = reader.ReadInt32();
				InitLevelScores(numLevels);
				if (mLevelScores != null)
				{
					for (int i = 0; i < numLevels; ++i)
					{
						mLevelScores[i] = reader.ReadInt32();
					}
				}
			}
		}

		/// <summary>
		/// Obtain the total accumulated score.
		/// </summary>
		/// <returns></returns>
		public int GetTotalScore()
		{
			int result = 0;
			if (mLevelScores != null)
			{
				for (int i = 0; i < mLevelScores.Length; ++i)
				{
					result += mLevelScores[i];
				}
			}
			return result;
		}

		#endregion
    }
}
