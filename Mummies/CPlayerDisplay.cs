/*
 * Fills the labels of the player's heads-up layer with formatted text and shows or hides its
 * crosshair window. Each method formats one value and writes it under a fixed label name.
 */
namespace Mummies
{
	using Engine;
	using Engine.Gui;
	using Engine.Games.Action;

	/// <summary>
	/// Heads up display of the local player: ammo, damage, time, kills and crosshair.
	/// </summary>
	public class CPlayerDisplay : CLayer
	{
		/// <summary>
		/// Constructor method.
		/// </summary>
		public CPlayerDisplay(CLayerParams param)
			: base(param)
		{
		}

		public void UpdateAmmoDisplay(IWeapon weapon)
		{
			// With no weapon, the label is cleared to empty text.
			ChangeLabelText("Ammo", weapon != null ? string.Format("{0} {1}/{2}", weapon.Name, weapon.AmmoInMagazine, weapon.AmmoInReserve) : "");
		}

		public void UpdateDamageDisplay(int damage, int maxDamage)
		{
			ChangeLabelText("Damage", string.Format("Damage {0}/{1}", damage, maxDamage));
		}

		public void UpdateTimeDisplay(TTime time)
		{
			int min, sec, mil;
			time.GetAsStopWatch(out min, out sec, out mil);
			// Milliseconds are dropped and seconds are padded to two digits, so 1 minute 5 seconds
			// shows as 1:05.
			ChangeLabelText("Time", string.Format("{0}:{1:D2}", min, sec));
		}

		public void UpdateItemsDisplay(int picked, int target)
		{
			ChangeLabelText("Items", string.Format("Kills {0}/{1}", picked, target));
		}

		public void ShowCrosshair(bool show)
		{
			HideWindow("Crosshair", !show);
		}
	}
}
