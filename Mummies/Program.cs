namespace Mummies
{
	using System;
	using System.Diagnostics;
	using Engine;
	using Engine.Games;
	using Engine.Games.Action;
	using Engine.Input;
	using Engine.Input.API;
	using Engine.Physics.API;

	/// <summary>
	/// The main class.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main(string[] args)
		{
			// Register the current assembly to let the engine solve dependencies from xnb files:
			CReflectionHelper.AddCurrentAssembly();

			// Launch the game:
			if (Debugger.IsAttached)
			{
				// With a debugger attached exceptions are not caught, so they break in the
				// debugger.
				using (CActionGame game = new CActionGame("GameParams", "ActionGameParams"))
				{
					game.Run();
				}
			}
			else
			{
				try
				{
					using (CActionGame game = new CActionGame("GameParams", "ActionGameParams"))
					{
						game.Run();
					}
				}
				catch (Exception ex)
				{
					// Don't risk that the physics lock keeps locked:
					Simulator.Reset();

					// Show the exception using the active controller:
					IController activeController = ControllerManager.GetActiveController(0);
					using (CExceptionHandler exceptionHandler = new CExceptionHandler(ex,
						(activeController != null ? (Microsoft.Xna.Framework.PlayerIndex)activeController.PlayerIndex :
						Microsoft.Xna.Framework.PlayerIndex.One), "fonts\\Debug"))
					{
						exceptionHandler.Run();
					}
				}
			}
		}
	}
}
