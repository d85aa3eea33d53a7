namespace Mummies
{
	/// <summary>
	/// Animation clip ids; they match the clip ids of the character templates in the data.
	/// </summary>
	public enum EAnimationId
	{
		Idle,
		Walk,
		Run,
		Attack,
		Hit,
		Death
	}

	/// <summary>
	/// Sound source ids of a character.
	/// </summary>
	public enum ESoundId
	{
		FootStep,
		Hurt,
		Attack,
		RoarOnChase,
		Fall
	}

	/// <summary>
	/// Sound source ids of the local character.
	/// </summary>
	public enum ESoundSourceId
	{
		FootStep
	}

	/// <summary>
	/// Particle emitter ids of a character.
	/// </summary>
	public enum EParticleEmitterId
	{
		Blood
	}

	/// <summary>
	/// Ray collision groups.
	/// </summary>
	public enum ECollisionGroupId
	{
		PlayerLineOfSight
	}

	/// <summary>
	/// Physics groups; the data's ShotGroup and HitGroup values name them by number.
	/// </summary>
	public enum EPhysicsGroup
	{
		LocalPlayer,
		Bot,
		PlayerShot,
		BotShot
	}
}
