namespace Mummies
{
	using Engine;
	using Engine.Audio;
	using Engine.Gui;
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
	/// Implementation of a player character.
	/// </summary>
	public class CLocalCharacter : CGameCharacter
	{
		#region Constants.

		#region SubEntity IDs.

		private enum ESubEntityId
		{
			Camera = 0
		};

		#endregion

		#endregion

		#region Fields.

		private CPlayerCamera mCamera;
		private int mPickedItems;
		private int mTargetItems;
		private TTime mLevelTime;
		private float mEndurance;
		private float mEnduranceIncreaseRate;
		private float mEnduranceDecreaseRate;
		private bool mRunningForward;
		private bool mInvertYAxis;
		private bool mRumbleEnabled;
		private TVector2 mAimingSensitivity;
		private TVector2 mAimingSpeed;
		private float mAimingAcceleration;
		private float mAimingFriction;
		private bool mUseAimingAcceleration;
		private bool mUseAimingFriction;
		private CLevelResults.TEntry mLevelResults;

		#endregion

		#region Properties.

		/// <summary>
		/// Running variable.
		/// </summary>
		public bool Running
		{
			get;
			set;
		}

		#endregion

		/// <summary>
		/// Constructor.
		/// </summary>
        public CLocalCharacter(CCharacterParams param)
			: base(param)
		{
			mPickedItems = 0;
			mEndurance = 1f;
			mInvertYAxis = false;
			mAimingSensitivity = new TVector2(1f, 1f);
			mAimingSpeed = new TVector2();
			mAimingAcceleration = 1f;
			mAimingFriction = 1f;
			mUseAimingAcceleration = false;
			mUseAimingFriction = false;
			Running = false;

			// Rates and aiming values stay at their defaults (rates 0) when the template has no
			// custom properties.
			CPropertyParser templateParams = param.Template != null ? param.Template.GetCustomProperties() : null;
			string flashLightName = null;
			string flashLightModelName = null;
			TVector3 flashLightOffset = new TVector3();
			TVector3 flashLightModelOffset = new TVector3();
			float cameraBounceHeight = 0f;

			if (templateParams != null)
			{
				flashLightName = templateParams.GetStringProperty("FlashLightName");
				flashLightModelName = templateParams.GetStringProperty("FlashLightModelName");
				flashLightModelOffset = templateParams.GetVector3Property("FlashLightModelOffset");
				flashLightOffset = templateParams.GetVector3Property("FlashLightOffset");
				cameraBounceHeight = templateParams.GetFloatProperty("CameraBounceHeight");
				mEnduranceIncreaseRate = templateParams.GetFloatProperty("EnduranceIncreaseRate");
				mEnduranceDecreaseRate = templateParams.GetFloatProperty("EnduranceDecreaseRate");
				mAimingAcceleration = templateParams.GetFloatProperty("AimingAcceleration");
				mAimingFriction = templateParams.GetFloatProperty("AimingFriction");
			}

			// Assumes the level has custom properties; a null value here throws.
			SetAvailableWeapons(param.CustomLevelProperties.GetStringArrayProperty("PlayerWeapons"));
			SelectFirstWeapon();
			
			mCamera = new CPlayerCamera((int)ESubEntityId.Camera, param.LocalIndex, false, flashLightName, flashLightModelName,
				flashLightModelOffset, flashLightOffset, cameraBounceHeight);
			AddSubEntity(mCamera);

			// Profile values override the defaults set above, so this runs last.
			ApplyProfileSettings();
			AddSoundSource((int)ESoundSourceId.FootStep, "PlayerFootStep");
		}

		/// <summary>
		/// Release character resources.
		/// </summary>
		override public void Release()
		{
			base.Release();
		}
        
		/// <summary>
		/// Obtain player saved settings from a profile.
		/// </summary>
		/// <returns></returns>
		private CProfileData GetProfileData()
		{
			return ControllerManager.GetProfileData<CProfileData>(ControllerId);
		}

		/// <summary>
		/// Applies the settings stored in the profile to the player.
		/// </summary>
		private void ApplyProfileSettings()
		{
			CProfileData profileData = GetProfileData();
			if (profileData != null)
			{
				mInvertYAxis = profileData.YAxisInverted;
				mAimingSensitivity = GetAimingSensitivity(profileData);
				mUseAimingFriction = profileData.AimingAssistanceEnabled;
				mRumbleEnabled = profileData.RumbleEnabled;
				EnableWeaponAutoReloading(profileData.AutoReloadingEnabled);
			}
		}

		/// <summary>
		/// Profile level 0 keeps 1, 1 multiplies by the template factor and 2 divides by it.
		/// Example: factor 0.5 gives 0.5 or 2. Other values keep 1.
		/// </summary>
		private TVector2 GetAimingSensitivity(CProfileData profileData)
		{
			TVector2 result = new TVector2(1f, 1f);
			if (profileData != null && CharacterTemplate != null)
			{
				switch (profileData.AimingSensitivityX)
				{
					case 0: break; // Normal factor
					case 1: result.X *= CharacterTemplate.LookSensitivityFactor.X; break; // Very low
					case 2: result.X /= CharacterTemplate.LookSensitivityFactor.X; break; // Very high
				}

				switch (profileData.AimingSensitivityY)
				{
					case 0: break; // Normal factor
					case 1: result.Y *= CharacterTemplate.LookSensitivityFactor.Y; break; // Very low
					case 2: result.Y /= CharacterTemplate.LookSensitivityFactor.Y; break; // Very high
				}
			}

			return result;
		}

		/// <summary>
		/// Called periodically to restart the character.
		/// </summary>
		override protected void Restart()
		{
			base.Restart();
		}

		/// <summary>
		/// Initialize local character cameras.
		/// </summary>
		override protected void InitCameras()
		{
			base.InitCameras();

			mCamera.Activate();
			mCamera.Position = Position;
			mCamera.LookAtVector = new TVector3(CharacterParams.WorldMatrix.Forward);
			mCamera.FlashLightDown = false;
			mCamera.Speed = 0f;
		}

		/// <summary>
		/// Display the local network character.
		/// </summary>
		/// <param name="enable"></param>
		override protected void EnableDisplay(bool enable)
		{
			base.EnableDisplay(enable);
			
			CPlayerDisplay localHUD = Display as CPlayerDisplay;
			if (localHUD != null)
			{
				localHUD.UpdateAmmoDisplay(ActiveWeapon);
				localHUD.UpdateDamageDisplay(Damage, MaxDamage);
				localHUD.UpdateTimeDisplay(new TTime());
				localHUD.ShowCrosshair(true);
			}
		}

		/// <summary>
		/// Called periodically to update the local network character.
		/// </summary>
		/// <param name="elapsed">Time elapsed since the previously executed frame</param>
		override public void Update(TTime elapsed)
		{
			base.Update(elapsed);
		}

		/// <summary>
		/// Called when the game is paused or resumed.
		/// </summary>
		/// <param name="pause">Game paused</param>
		override protected void OnPause(bool pause)
		{
			base.OnPause(pause);
			if (!pause)
			{
				// Settings may have changed in the pause menu, so they are reapplied on resume.
				ApplyProfileSettings();
			}
		}

		/// <summary>
		/// Called when a trigger fires.
		/// </summary>
		/// <param name="trigger">Trigger object</param>
		override protected void OnTrigger(CTrigger trigger)
		{
			cassert(trigger != null, "Invalid args");
			base.OnTrigger(trigger);
		}

		/// <summary>
		/// Change camera position.
		/// </summary>
		public void ChangeCamera()
		{
			mCamera.ChangeCamera();
		}

		/// <summary>
		/// Set the direction of the character.
		/// </summary>
		public void Walk(TVector2 direction)
		{
			// Movement is still allowed after a win, so the player can move during the finish; not
			// after losing.
			bool playingOrWinning = IsPlaying || (IsFinished && !FullDamage);
			if (playingOrWinning && mCamera.IsFirstPerson && CharacterTemplate != null)
			{
				// Character velocity:
				float xySpeed = CharacterTemplate.WalkSpeed;
				// The current speed for character movements:
				float currentXYSpeed = xySpeed;
				// Check if the player wants to run:
				mRunningForward = Running && direction.Y > 0f;
				if (mRunningForward)
				{
					// Modify character speed according with the endurance level:
					currentXYSpeed = CMath.Max(CharacterTemplate.RunSpeed * mEndurance, xySpeed);
				}

				// Forward:
				// Try to split direction throw y plane:
				TVector3 lookAt = mCamera.LookAtVector;
				// Vertical look is dropped so looking up or down does not slow forward movement.
				lookAt.Y = 0;
				TVector3 velocityY = lookAt.GetNormalized() * direction.Y * currentXYSpeed;

				// Right
				TVector3 velocityX = mCamera.RightVector * direction.X * xySpeed;

				// Normalize with original speed:
				TVector3 velocity = velocityY + velocityX;
				LinearVelocity = velocity;
			}
		}

		/// <summary>
		/// Point the aim of the character to the desired direction.
		/// </summary>
		public void Look(TVector2 analog)
		{
			bool playingOrWinning = IsPlaying || (IsFinished && !FullDamage);
			if (playingOrWinning && CharacterTemplate != null)
			{
				float elapsedSeconds = ElapsedTime.FloatSeconds;
				Vector2 lookSpeed = CharacterTemplate.LookSpeed;

				// Modify current analog considering the aiming friction factor:
				analog *= GetAimingFriction();

				// Rotate the camera horizontally:
				float horzCameraSpeed = analog.X * lookSpeed.X * mAimingSensitivity.X;
				// Acceleration only eases the speed up; slowing down or reversing to a smaller
				// magnitude applies at once.
				if (mUseAimingAcceleration && CMath.Abs(horzCameraSpeed) > CMath.Abs(mAimingSpeed.X))
				{
					// Apply acceleration effect:
					mAimingSpeed.X = CMath.Lerp(mAimingSpeed.X, horzCameraSpeed, mAimingAcceleration);
				}
				else
				{
					mAimingSpeed.X = horzCameraSpeed;
				}
				mCamera.LookHorizontal(new TAngle(mAimingSpeed.X * elapsedSeconds, TAngle.EUnits.Degrees));

				// Rotate the camera vertically:
				float vertCameraSpeed = (mInvertYAxis ? -analog.Y : analog.Y) * lookSpeed.Y * mAimingSensitivity.Y;
				if (mUseAimingAcceleration && CMath.Abs(vertCameraSpeed) > CMath.Abs(mAimingSpeed.Y))
				{
					// Apply acceleration effect:
					mAimingSpeed.Y = CMath.Lerp(mAimingSpeed.Y, vertCameraSpeed, mAimingAcceleration);
				}
				else
				{
					mAimingSpeed.Y = vertCameraSpeed;
				}
				mCamera.LookVertical(new TAngle(mAimingSpeed.Y * elapsedSeconds, TAngle.EUnits.Degrees));
			}
			// Runs even when not playing, so the weapon keeps following the camera.
			PlaceWeaponOnCamera();
		}

		/// <summary>
		/// Place player weapon on the gun.
		/// </summary>
		private void PlaceWeaponOnCamera()
		{
			// Modify weapon transform matching with camera transform:
			TVector3 position = mCamera.Position;
			Vector3 pos = position.ToXnaVector3();
			Vector3 lookAtVector = mCamera.LookAtVector.ToXnaVector3();
			SetWeaponTransform(Matrix.CreateWorld(pos, lookAtVector, Vector3.Up));
		}

		/// <summary>
		/// Get the factor applied to the speed camera considering the aiming friction.
		/// </summary>
		private float GetAimingFriction()
		{
			IWeapon weapon = ActiveWeapon;
			return (mUseAimingFriction && weapon != null &&
				weapon.IsAimingAtEntity(mCamera.FlashLightRadius)) ? mAimingFriction : 1f;
		}

		/// <summary>
		/// Called after the active weapon has changed.
		/// </summary>
		override protected void OnWeaponChanged()
		{
			CPlayerDisplay localHUD = Display as CPlayerDisplay;
			if (localHUD != null)
			{
				localHUD.UpdateAmmoDisplay(ActiveWeapon);
			}
		}

		#region Character states management.

		/// <summary>
		/// Called during the waiting state to initialize waiting variables.
		/// </summary>
		override protected void OnEnterWaitingState()
		{
			base.OnEnterWaitingState();
			mAimingSpeed = new TVector2();
		}

		/// <summary>
		/// Called when entering the character playing state.
		/// </summary>
		override protected void OnEnterPlayingState()
		{
			base.OnEnterPlayingState();
			mEndurance = 1f;
			Running = false;
			mRunningForward = false;
			mPickedItems = 0;
			// Every non-local character counts as a target, so the objective is to kill all bots.
			mTargetItems = CountBots();
			UpdateItemsDisplay();
		}

		/// <summary>
		/// Called periodically in the playing state.
		/// </summary>
		/// <param name="elapsed"></param>
		/// <returns></returns>
		override protected int OnLoopPlayingState(TTime elapsed)
		{
			int newGameState = base.OnLoopPlayingState(elapsed);
			
			// Compute level time:
			mLevelTime = StateMachine.CurrentStateLoopTime;
			
			float currentSpeed = LinearVelocity.Length;
			mCamera.Position = Position;
			mCamera.Speed = currentSpeed;
			if (CPlatform.IsPC)
			{
				// On other platforms the weapon is placed from Look instead.
				PlaceWeaponOnCamera();
			}

			float enduranceDt = mRunningForward ? -mEnduranceDecreaseRate : mEnduranceIncreaseRate;
			// Endurance stays in 0..1. Example: decrease rate 0.25 drains a full bar in 4 seconds
			// of running forward.
			mEndurance = CMath.Clamp(mEndurance + enduranceDt * elapsed.FloatSeconds, 0f, 1f);
			PlaySounds(currentSpeed);
			UpdateFiringRumble();

			// Compute picked items:
			mPickedItems = CountKills();

			// Update heads up display and return the new game state:
			UpdateItemsDisplay();
			CPlayerDisplay localHUD = Display as CPlayerDisplay;
			if (localHUD != null)
			{
				localHUD.UpdateAmmoDisplay(ActiveWeapon);
				localHUD.UpdateTimeDisplay(mLevelTime);
			}

			// The character has not ran forward:
			mRunningForward = false;

			// Check losing conditions:
			if (FullDamage)
			{
				newGameState = (int)CGameMode.EState.Losing;
				// Hide weapons and armament:
				HideWeapon();
				mCamera.HideFlashLightModel();
			}
			return newGameState;
		}

		/// <summary>
		/// Called when leaving the character playing mode.
		/// </summary>
		override protected void OnLeavePlayingState()
		{
			mCamera.FlashLightDown = false;
			mCamera.Speed = 0f;
			base.OnLeavePlayingState();
		}

		/// <summary>
		/// Called when entering the character finished state.
		/// </summary>
		override protected void OnEnterFinishedState()
		{
			base.OnEnterFinishedState();
		}

		/// <summary>
		/// Called in the character finished state.
		/// </summary>
		/// <param name="elapsed"></param>
		/// <returns></returns>
		override protected int OnLoopFinishedState(TTime elapsed)
		{
			int newGameState = base.OnLoopFinishedState(elapsed);
			if (FullDamage)
			{
				// Play losing animation:
				float fall = CMath.Clamp(StateMachine.CurrentStateLoopTime.FloatSeconds / 3.5f, 0f, 1f);
				mCamera.Fall(fall);
			}
			else
			{
				// Update physical object:
	            float currentSpeed = LinearVelocity.Length;
	            mCamera.Position = Position;
	            mCamera.Speed = currentSpeed;
				if (CPlatform.IsPC)
				{
					PlaceWeaponOnCamera();
				}
			}
			return newGameState;
		}
		#endregion

		/// <summary>
		/// Update the items in the heads up display (pick count).
		/// </summary>
		private void UpdateItemsDisplay()
		{
			CPlayerDisplay localHUD = Display as CPlayerDisplay;
			if (localHUD != null)
			{
				localHUD.UpdateItemsDisplay(mPickedItems, mTargetItems);
			}
		}

		/// <summary>
		/// Check if the objective has been achieved.
		/// </summary>
		override protected bool ObjectiveAchieved
		{
			get
			{
				return mPickedItems >= mTargetItems;
			}
		}

		private int CalculateLevelScore(bool success)
		{
			int numKilledEnemies = CountKills();
			// Time and health bonuses count only on success. Example: 5 kills, 60 s, damage 30
			// gives 500 + 2400 + 700 = 3600.
			int remainingSeconds = success ? CMath.Max(180 - mLevelTime.IntSeconds, 0) : 0;
			int remainingLife = success ? CMath.Max(100 - Damage, 0) : 0;
			return (numKilledEnemies * 100) + (remainingSeconds * 20) + (remainingLife * 10);
		}
		
		/// <summary>
		/// Obtain level results.
		/// </summary>
		override protected CLevelResults.TEntry GetLevelResults(bool success)
		{
			CProfileData profileData = GetProfileData();
			int score = CalculateLevelScore(success);
			mLevelResults = new CLevelResults.TEntry(Name);
			mLevelResults.mScore = score;
			// The total score is read before this level's score is stored, so this is the new
			// score plus earlier totals.
			mLevelResults.mMaxScore = score + (profileData != null ? profileData.GetTotalScore() : 0);
			mLevelResults.mTime = mLevelTime;
			return mLevelResults;
		}

		/// <summary>
		/// Store the results in the profile.
		/// </summary>
		/// <param name="levelIndex"></param>
		/// <param name="success"></param>
		override protected void StoreLevelResultsInProfile(int levelIndex, bool success)
		{
			CProfileData profileData = GetProfileData();
			if (profileData != null)
			{
				// Uses the entry built in GetLevelResults, so that must run first.
				profileData.InitLevelScores(CharacterParams.LevelCount);
				profileData.SetLevelScore(levelIndex, mLevelResults.mScore);
				if (success)
				{
					// A won level unlocks the next one.
					profileData.UnlockedLevels = CMath.Max(profileData.UnlockedLevels, levelIndex + 2);
				}
			}
		}

		/// <summary>
		/// Submit scores and game information to public score board servers.
		/// </summary>
		/// <param name="success"></param>
		override protected void SubmitScores(bool success)
		{
			if (CharacterParams.PublishScores)
			{
				CProfileData profileData = GetProfileData();
				// Submits the total over all levels, not this level's score.
				int totalScore = profileData != null ? profileData.GetTotalScore() : 0;

				ScoreBoardManager.InsertGlobalScore(
					CharacterParams.GameModeId, CharacterParams.StageId, Name, totalScore);

				ScoreBoardManager.InsertLocalScore(
					CharacterParams.GameModeId, CharacterParams.StageId, Name, totalScore);
			}
		}

		/// <summary>
		/// Called after the life has been increased.
		/// </summary>
		override protected void OnIncreasedDamage()
		{
			base.OnIncreasedDamage();
			
			CPlayerDisplay localHUD = Display as CPlayerDisplay;
			if (localHUD != null)
			{
				localHUD.UpdateDamageDisplay(Damage, MaxDamage);
			}

			// Apply impact rumble:
			ApplyImpactRumble();
		}

		/// <summary>
		/// Play the sounds.
		/// </summary>
		private void PlaySounds(float velocity)
		{
			// Play footsteps sound effects:
			CSource footStepsSource = GetSoundSource((int)ESoundSourceId.FootStep);
			if (footStepsSource != null && velocity > 0f)
			{
				const float stepLength = 0.5f;
				// Steps are assumed 0.5 units apart. Example: speed 2 gives 4 steps per second, so
				// a step plays after 0.25 s of silence.
				float numStepsPerSecond = velocity / stepLength;
				float stepTiming = 1f / numStepsPerSecond;
				if (footStepsSource.IsStopped)
				{
					if (footStepsSource.StoppedTime.FloatSeconds > stepTiming)
					{
						footStepsSource.Play();
					}
				}
			}
		}

		/// <summary>
		/// Apply weapon firing effect right motor.
		/// </summary>
		private void UpdateFiringRumble()
		{
			IWeapon weapon = ActiveWeapon;
			IController controller = ControllerManager.GetController(ControllerId);
			if (controller != null && mRumbleEnabled && weapon != null && weapon.IsFiring)
			{
				controller.RightMotorVibrationAmount = 0.4f;
				controller.RightMotorVibrationTimer = TTime.FromMilliseconds(80);
			}
		}

		/// <summary>
		/// Apply impact effect left motor.
		/// </summary>
		private void ApplyImpactRumble()
		{
			IController controller = ControllerManager.GetController(ControllerId);
			if (controller != null && mRumbleEnabled)
			{
				controller.LeftMotorVibrationAmount = 1f;
				controller.LeftMotorVibrationTimer = TTime.FromMilliseconds(250);
			}
		}

		/// <summary>
		/// Count the number of bots.
		/// </summary>
		private int CountBots()
		{
			int result = 0;
			CArray<TSharedCharacterData> sharedData = CharacterParams.SharedData;
			for (int i = 0, size = sharedData.Size; i < size; ++i)
			{
				if (!sharedData.Get(i).mIsLocal)
				{
					result++;
				}
			}
			return result;
		}

		/// <summary>
		/// Count the number of kills.
		/// </summary>
		private int CountKills()
		{
			int result = 0;
			CArray<TSharedCharacterData> sharedData = CharacterParams.SharedData;
			for (int i = 0, size = sharedData.Size; i < size; ++i)
			{
				TSharedCharacterData characterData = sharedData.Get(i);
				if (!characterData.mIsLocal && characterData.mIsDead)
				{
					result++;
				}
			}
			return result;
		}
	}
}
