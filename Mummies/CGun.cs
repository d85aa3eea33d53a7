namespace Mummies
{
    using Engine;
    using Engine.Logic;
    using Engine.Games;
    using Engine.Games.Action;
	using Engine.Games.States;
    using Engine.Physics;
	using Engine.Physics.API;
	using Engine.Graphics;
	using Engine.Graphics.API;
	using Microsoft.Xna.Framework;

	/// <summary>
	/// A player weapon.
	/// </summary>
    public class CGun : CWeapon
    {
		private ILight mLight;
		private float mRadius;
		private bool mSingleShot;

		/// <summary>
		/// Default contructor.
		/// </summary>
		/// <param name="param">Behavior params</param>
        public CGun(int entityId, CWeaponParams param)
            : base(entityId, param)
        {
			// Try to attach a dynamic light that matches with the bullet:
			CPropertyParser customParams = param.GetCustomProperties();
			if (customParams != null)
			{
				string lightName = customParams.GetStringProperty("LightName");
				if (!string.IsNullOrEmpty(lightName))
				{
					mLight = SceneManager.GetLight(lightName);
					if (mLight != null)
					{
						// The light starts off and is lit only while firing.
						mLight.Enabled = false;
					}
				}
			}

			// Cache light radius:
            mRadius = mLight != null ? mLight.Radius : 0f;
			mSingleShot = param.SingleShot;
        }

		/// <summary>
		/// Release weapon resources.
		/// </summary>
		override public void Release()
		{
            base.Release();
			mLight = null;
		}

		/// <summary>
		/// The radius of the light associated to the bullet.
		/// </summary>
		public float Radius
		{
			get { return mRadius; }
		}

       	/// <summary>
		/// Called periodically to update the weapon.
		/// </summary>
		/// <param name="elapsed">Required delta-time to update the world</param>
		override public void Update(TTime elapsed)
		{
			base.Update(elapsed);
			if (mLight != null && mLight.Enabled)
			{
				mLight.Transform = FlashBoneTransform;
			}
		}

		/// <summary>
		/// Called when entering the weapon firing state.
		/// </summary>
		override protected void OnEnterFiringState()
		{
			base.OnEnterFiringState();
			if (mLight != null)
			{
				mLight.Enabled = true;
			}
		}

		/// <summary>
		/// Called in the weapon firing state.
		/// </summary>
		/// <param name="elapsed"></param>
		/// <returns></returns>
		override protected int OnLoopFiringState(TTime elapsed)
		{
			// On automatic weapons the light toggles every fourth firing loop, giving a flicker.
			if (mLight != null && !mSingleShot && (StateMachine.CurrentStateLoopCount % 4) == 3)
			{
				mLight.Enabled = !mLight.Enabled;
			}
			return base.OnLoopFiringState(elapsed);
		}

		/// <summary>
		/// Called when leaving the weapon firing state.
		/// </summary>
		override protected void OnLeaveFiringState()
		{
			base.OnLeaveFiringState();
			if (mLight != null)
			{
				mLight.Enabled = false;
			}
		}
    }
}
