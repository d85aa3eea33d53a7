namespace Mummies
{
    using Engine;
    using Engine.Audio;
    using Engine.Gui;
    using Engine.Gui.API;
    using Engine.Logic;
    using Engine.Games;
    using Engine.Games.Action;
    using Engine.Games.API;
    using Engine.Games.States;
    using Engine.Graphics;
    using Engine.Graphics.API;
    using Engine.Input;
    using Engine.Input.API;
    using Engine.Physics.API;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

	/// <summary>
	/// Implementation of a game level.
	/// </summary>
    public class CGameLevel : CLevel
    {
        /// <summary>
        /// Spawn transforms read from scenery bones; entries are removed as they are used, so each
        /// point spawns at most one bot per level.
        /// </summary>
        private CArray<Matrix> mBotSpawnPoints;
        /// <summary>
        /// Index of the next bot to spawn; it only increases during a play of the level, and it
        /// advances even when the bot at that index is not hidden.
        /// </summary>
        private int mBotIndex;
        private int mMaxSimultaneousBots;
        private float mMinSpawnPointDistanceFromPlayer;
        private float mMaxSpawnPointDistanceFromPlayer;

		/// <summary>
		/// Constructor method.
		/// </summary>
		/// <param name="param"></param>
        public CGameLevel(CLevelParams param)
            : base(param)
        {
            mBotSpawnPoints = new CArray<Matrix>();
            mBotIndex = 0;
			// Defaults used when the level has no custom properties. With min and max both 1 the
			// strict distance test in SpawnBots can never pass, so no bot spawns.
			mMaxSimultaneousBots = 1;
			mMinSpawnPointDistanceFromPlayer = 1f;
			mMaxSpawnPointDistanceFromPlayer = 1f;
			CPropertyParser customLevelProperties = param.GetCustomProperties();
			if (customLevelProperties != null)
			{
				mMaxSimultaneousBots = customLevelProperties.GetIntProperty("MaxSimultaneousBots");
				mMinSpawnPointDistanceFromPlayer = customLevelProperties.GetFloatProperty("MinSpawnPointDistanceFromPlayer");
				mMaxSpawnPointDistanceFromPlayer = customLevelProperties.GetFloatProperty("MaxSpawnPointDistanceFromPlayer");
			}
	    }

		/// <summary>
		/// Initialize character spawn points.
		/// </summary>
        private void InitBotSpawnPoints()
        {
            // Names that do not match a scenery bone are skipped, so the list may be shorter than
            // the names given.
            string[] names = CStringHelper.SplitCommaSeparated(LevelParams.BotSpawnPoints, true);
            for (int i = 0; names != null && i < names.Length; ++i)
            {
                Matrix matrix = Matrix.Identity;
                if (GetSceneryModelBoneTransform(names[i], out matrix))
                {
                    mBotSpawnPoints.Add(matrix);
                }
            }
        }

		/// <summary>
		/// Periodically called to update the state of the level.
		/// </summary>
		/// <param name="elapsed"></param>
        override protected void Update(TTime elapsed)
        {
            base.Update(elapsed);
        }

		/// <summary>
		/// Called in the loading state after all level entities have been loaded.
		/// </summary>
        override protected void OnFinalLoadingStep()
        {
            base.OnFinalLoadingStep();
            // Must run after the base loading step, because the scenery bones are read from loaded
            // entities.
            InitBotSpawnPoints();

			// Player shots hit bots. Disable unwanted collisions:
			Simulator.EnableCollisions((int)EPhysicsGroup.PlayerShot, (int)EPhysicsGroup.Bot, true);
			// Bot shots pass through other bots, and player shots pass through the player.
			Simulator.EnableCollisions((int)EPhysicsGroup.BotShot, (int)EPhysicsGroup.Bot, false);
			Simulator.EnableCollisions((int)EPhysicsGroup.PlayerShot, (int)EPhysicsGroup.LocalPlayer, false);
		}

		/// <summary>
		/// Called after the game has been purchased.
		/// </summary>
		override protected void OnGamePurchased()
		{
			base.OnGamePurchased();
			LayerManager.OpenLayer("PurchaseConfirmationDialog", null);
		}

		/// <summary>
		/// Called when entering the level playing state.
		/// </summary>
        override protected void OnEnterPlayingState()
        {
            base.OnEnterPlayingState();
        }

		/// <summary>
		/// Called periodically in the level playing state.
		/// </summary>
		/// <param name="elapsed"></param>
		/// <returns></returns>
        override protected int OnLoopPlayingState(TTime elapsed)
        {
            // Spawning stops once every bot index has been handed out or no bot is hidden.
            if (AnyHiddenBots && mBotIndex < BotCharactersCount)
            {
                SpawnBots();
            }

            // Continue default level behavior (objective check):
            return base.OnLoopPlayingState(elapsed);
        }

		/// <summary>
		/// Evaluate if the objective has been completed.
		/// </summary>
        override protected bool ObjectiveAchieved
        {
            get
            {
                return base.ObjectiveAchieved;
            }
        }

		/// <summary>
		/// Called when entering the finishing state.
		/// </summary>
        override protected void OnEnterFinishingState()
        {
            base.OnEnterFinishingState();
			LayerManager.OpenLayer("BlackScreen", null);
        }

		/// <summary>
		/// Called when entering the level results state.
		/// </summary>
		override protected void OnEnterResultsState()
		{
			base.OnEnterResultsState();
		}

		/// <summary>
		/// Called periodically to restart the level.
		/// </summary>
		override protected void Restart()
		{
			base.Restart();
			// A replay spawns every bot again, from every spawn point.
			mBotIndex = 0;
			mBotSpawnPoints = new CArray<Matrix>();
			InitBotSpawnPoints();
		}

		#region Private methods.

		/// <summary>
		/// Obtain the position of the player.
		/// </summary>
		private TVector3 GetPlayerPosition()
		{
			CCharacter player = GetLocalCharacter(0);
			// In release builds a missing player falls back to the origin, so spawn distances are
			// measured from there.
			cassert(player != null, "Local player not found");
			if (player == null)
			{
				return new TVector3();
			}
			return player.Position;
		}

		/// <summary>
		/// Check if there is any bot invisible.
		/// </summary>
		private bool AnyHiddenBots
		{
			get
			{
				bool result = false;
				// Stops at the first hidden bot found.
				for (int i = 0, count = BotCharactersCount; i < count && !result; ++i)
				{
					CBotCharacter character = GetBotCharacter(i) as CBotCharacter;
					result = character != null && character.IsHidden;
				}
				return result;
			}
		}

		/// <summary>
		/// Count active bots.
		/// </summary>
		private int ActiveBotsCount
		{
			get
			{
				int result = 0;
				for (int i = 0, count = BotCharactersCount; i < count; ++i)
				{
					CBotCharacter character = GetBotCharacter(i) as CBotCharacter;
					result += (character != null && character.IsPlaying && !character.IsHidden && !character.IsDead) ? 1 : 0;
				}
				return result;
			}
		}

		/// <summary>
		/// Spawns bots in random spawn points.
		/// </summary>
		private void SpawnBots()
		{
			int botsSpawned = 0;
			// Example: with 3 allowed at once and 1 active, up to 2 bots spawn this frame; never
			// negative.
			int neededBots = CMath.Max(mMaxSimultaneousBots - ActiveBotsCount, 0);
			Vector3 playerPosition = GetPlayerPosition().ToXnaVector3();
			// Stops once enough bots spawned or the spawn points run out; one call may not fill
			// the quota.
			for (int i = 0; botsSpawned < neededBots && i < mBotSpawnPoints.Size; ++i)
			{
				Matrix spawnPoint = mBotSpawnPoints.Get(i);
				// Distance is a full 3D distance, so height differences count too.
				float distance = (spawnPoint.Translation - playerPosition).Length();

				// Check if the bot can be spawned at this spawn point:
				if (mBotIndex < BotCharactersCount &&
					distance > mMinSpawnPointDistanceFromPlayer &&
					distance < mMaxSpawnPointDistanceFromPlayer)
				{
					// Remove the spawn point from the list to prevent spawning two bots at the same place:
					mBotSpawnPoints.RemoveAt(i--);
					// The spawn point is consumed even if this bot turns out not to be hidden and
					// nothing spawns there.
					CBotCharacter botCharacter = GetBotCharacter(mBotIndex++) as CBotCharacter;
					if (botCharacter != null && botCharacter.IsHidden)
					{
						// Bots face the player at the moment of spawning.
						TVector3 lookAtDirection = new TVector3(playerPosition - spawnPoint.Translation);
						botCharacter.Spawn(new TVector3(spawnPoint.Translation), lookAtDirection.GetNormalized());
						botsSpawned++;
					}
				}
			}
		}

		#endregion
    }
}
