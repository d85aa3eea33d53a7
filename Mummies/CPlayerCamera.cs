namespace Mummies
{
	using System;
	using Engine;
	using Engine.Logic;

	/// <summary>
	/// First-person camera of the local player, a sub-entity; it carries the flashlight.
	/// </summary>
	public class CPlayerCamera : CSubEntity
	{
		private const float EyeHeight = 1.6f;
		private const float MaxPitchDegrees = 85f;

		private CFlashLight mFlashLight;
		private TVector3 mPosition;
		private TAngle3 mRotation;
		private float mSpeed;
		private float mBounceHeight;
		private float mBounceTime;
		private float mFall;
		private bool mActive;

		/// <summary>
		/// Constructor.
		/// </summary>
		public CPlayerCamera(int id, int localIndex, bool thirdPerson, string flashLightName, string flashLightModelName,
			TVector3 flashLightModelOffset, TVector3 flashLightOffset, float cameraBounceHeight)
			: base(id)
		{
			IsFirstPerson = !thirdPerson;
			mBounceHeight = cameraBounceHeight;
			mFlashLight = new CFlashLight(flashLightName, flashLightModelName, flashLightModelOffset, flashLightOffset);
		}

		public override void Release()
		{
			mFlashLight.Release();
			base.Release();
		}

		public bool IsFirstPerson
		{
			get;
			private set;
		}

		/// <summary>
		/// The eye: the given position raised by the eye height and the bounce, lowered by a fall.
		/// </summary>
		public TVector3 Position
		{
			get
			{
				TVector3 eye = mPosition;
				float bounce = mSpeed > 0f ? mBounceHeight * Math.Abs((float)Math.Sin(mBounceTime * Math.PI)) : 0f;
				eye.Y += (EyeHeight + bounce) * (1f - mFall);
				return eye;
			}
			set { mPosition = value; }
		}

		public TVector3 LookAtVector
		{
			get { return mRotation.LookAtVector; }
			set
			{
				TVector3 direction = value.GetNormalized();
				mRotation.Yaw = new TAngle((float)Math.Atan2(direction.X, direction.Z), TAngle.EUnits.Radians);
				mRotation.Pitch = new TAngle(-(float)Math.Asin(direction.Y), TAngle.EUnits.Radians);
			}
		}

		public TVector3 RightVector
		{
			get
			{
				TVector3 lookAt = LookAtVector;
				return new TVector3(-lookAt.Z, 0f, lookAt.X).GetNormalized();
			}
		}

		public float Speed
		{
			set { mSpeed = value; }
		}

		public bool FlashLightDown
		{
			set { mFlashLight.PointingDown = value; }
		}

		public float FlashLightRadius
		{
			get { return mFlashLight.Radius; }
		}

		public void Activate()
		{
			mActive = true;
			mFall = 0f;
		}

		public void LookHorizontal(TAngle angle)
		{
			mRotation.Yaw = new TAngle(mRotation.Yaw.Radians - angle.Radians, TAngle.EUnits.Radians);
		}

		/// <summary>
		/// Turn the view up (positive) or down, kept short of straight up and down.
		/// </summary>
		public void LookVertical(TAngle angle)
		{
			float limit = new TAngle(MaxPitchDegrees, TAngle.EUnits.Degrees).Radians;
			mRotation.Pitch = new TAngle(Math.Clamp(mRotation.Pitch.Radians - angle.Radians, -limit, limit), TAngle.EUnits.Radians);
		}

		public void HideFlashLightModel()
		{
			mFlashLight.HideModel();
		}

		/// <summary>
		/// Lower the view to the floor: 0 standing, 1 on the floor.
		/// </summary>
		public void Fall(float amount)
		{
			mFall = amount;
		}

		public void ChangeCamera()
		{
			IsFirstPerson = !IsFirstPerson;
		}

		public override void Update(TTime elapsed)
		{
			base.Update(elapsed);
			if (mActive)
			{
				mBounceTime += elapsed.FloatSeconds * mSpeed;
				mFlashLight.Update(elapsed, Position, mRotation);
			}
		}
	}
}
