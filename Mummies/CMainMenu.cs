namespace Mummies
{
	using Engine;
	using Engine.Gui;
	using Engine.Gui.API;
	using Engine.Input;
	using Engine.Input.API;
	using Engine.Games;

	/// <summary>
	/// Main menu layer.
	/// </summary>
	public class CMainMenu : CMenu
	{
		/// <summary>
		/// Constructor method.
		/// </summary>
		/// <param name="param"></param>
		public CMainMenu(CLayerParams param)
			: base(param)
		{
		}

		/// <summary>
		/// Obtain the selected profile data.
		/// </summary>
		private CProfileData GetProfileData()
		{
			// The menu always reads the profile of controller slot 0.
			return ControllerManager.GetProfileData<CProfileData>(0);
		}

		/// <summary>
		/// Check if the player can resume a game.
		/// </summary>
		private bool CanResumeGame
		{
			get
			{
				CProfileData profileData = GetProfileData();
				// Resuming needs progress beyond the first level.
				return profileData != null && profileData.UnlockedLevels > 1;
			}
		}

		/// <summary>
		/// Show available buttons.
		/// </summary>
		private void ShowAvailableButtons(bool demo)
		{
			// Demo buttons:
			HideWindow("DemoLevel1", !demo);
			// Each call hides the button when its condition is true; demo and full buttons are
			// exclusive.
			HideWindow("DemoLevel2", !demo);

			// Full version buttons:
			HideWindow("ResumeGame", demo || !CanResumeGame);
			HideWindow("NewGame", demo);
			HideWindow("Unlock", !demo);

			// Common buttons:
			HideWindow("HelpPanel", !demo);
			HideWindow("FullVersion", !demo);
		}

		/// <summary>
		/// Called when the layer is open.
		/// </summary>
		/// <param name="param"></param>
		override protected void OnOpen(object param)
		{
			RegisterButtonCallback("DemoLevel1", OnPlayDemoLevel1);
			RegisterButtonCallback("DemoLevel2", OnPlayDemoLevel2);
			RegisterButtonCallback("ResumeGame", OnResumeGame);
			RegisterButtonCallback("NewGame", OnNewGame);
			RegisterButtonCallback("Unlock", OnUnlock);

			// Show buttons:
			ShowAvailableButtons(CPlatform.IsDemoVersion);

			// Show the main menu:
			base.OnOpen(null);
		}

		/// <summary>
		/// Called when the layer is about to close.
		/// </summary>
		/// <param name="closingAllLayers">Closing all layers</param>
		override protected void OnClose(bool closingAllLayers)
		{
			// Callbacks are cleared on close so a closed menu does not react to its buttons.
			RegisterButtonCallback("DemoLevel1", null);
			RegisterButtonCallback("DemoLevel2", null);
			RegisterButtonCallback("ResumeGame", null);
			RegisterButtonCallback("NewGame", null);
			RegisterButtonCallback("Unlock", null);

			base.OnClose(closingAllLayers);
		}

		/// <summary>
		/// Periodically update the layer according with the elapsed time.
		/// </summary>
		/// <param name="elapsed"></param>
		override public void Update(TTime elapsed)
		{
			// Base class updates the transition state and the widgets:
			base.Update(elapsed);
		}

		/// <summary>
		/// Callback for the play demo level 1 button.
		/// </summary>
		private void OnPlayDemoLevel1()
		{
			CloseThisLayer();

			CDemoGameMode.COpenParams levelParams = new CDemoGameMode.COpenParams();
			levelParams.LevelIndex = 0;
            LayerManager.OpenLayer("DemoGameMode", levelParams);
		}

		/// <summary>
		/// Callback for the play demo level 2 button.
		/// </summary>
		private void OnPlayDemoLevel2()
		{
			CloseThisLayer();

			CDemoGameMode.COpenParams levelParams = new CDemoGameMode.COpenParams();
			levelParams.LevelIndex = 1;
			LayerManager.OpenLayer("DemoGameMode", levelParams);
		}

		/// <summary>
		/// Callback for the resume game button.
		/// </summary>
		private void OnResumeGame()
		{
			CloseThisLayer();
			CSinglePlayerGameMode.COpenParams gameModeParams = new CSinglePlayerGameMode.COpenParams();
			gameModeParams.ResumeSavedGame = true;
			gameModeParams.LevelIndex = GetProfileData().UnlockedLevels - 1;
			LayerManager.OpenLayer("SinglePlayerGameMode", gameModeParams);
		}

		/// <summary>
		/// Callback for the new game button.
		/// </summary>
		private void OnNewGame()
		{
			// Asks before overwriting saved progress; without progress starts at once.
			if (CanResumeGame)
			{
				CDialogParams param = new CDialogParams(OnConfirmOverwrite, null);
				LayerManager.OpenLayer("OverwriteSavedGameDialog", param);
			}
			else
			{
				OnConfirmOverwrite();
			}
		}

		/// <summary>
		/// Callback for the confirm overwrite saved game dialog.
		/// </summary>
		private void OnConfirmOverwrite()
		{
			CProfileData profileData = GetProfileData();
			if (profileData != null)
			{
				profileData.ClearLevelScores();
			}

			CloseThisLayer();
			CSinglePlayerGameMode.COpenParams gameModeParams = new CSinglePlayerGameMode.COpenParams();
			gameModeParams.ResumeSavedGame = false;
			LayerManager.OpenLayer("SinglePlayerGameMode", gameModeParams);
		}

		/// <summary>
		/// Callback for the purchase game button.
		/// </summary>
		private void OnUnlock()
		{
			IController activeController = ControllerManager.GetActiveController(0);
			if (activeController != null && activeController.CanPurchase)
			{
				CPlatform.ShowMarketplaceDialog(activeController.PlayerIndex);
			}
			else
			{
				LayerManager.OpenLayer("PurchaseNotAllowedDialog", null);
			}
		}

		/// <summary>
		/// Called after the game has been purchased.
		/// </summary>
		override protected void OnGamePurchased()
		{
			base.OnGamePurchased();
			// Switches to full version buttons and resets focus, since the focused demo button is
			// now hidden.
			ShowAvailableButtons(false);
			ClearFocus();
			ResetFocus();
			LayerManager.OpenLayer("PurchaseConfirmationDialog", null);
		}
	}
}
