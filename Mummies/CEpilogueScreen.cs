namespace Mummies
{
	using Engine;
	using Engine.Gui;
	using Engine.Games;

	/// <summary>
	/// Epilogue screen layer.
	/// </summary>
	public class CEpilogueScreen : CSkippableSplashScreen
	{
		/// <summary>
		/// Constructor method.
		/// </summary>
		/// <param name="param"></param>
		public CEpilogueScreen(CLayerParams param)
			: base(param)
		{
            // Only active controllers can skip the screen.
            base.PollActiveControllersOnly = true;
		}
	}
}
