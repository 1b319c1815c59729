/// <summary>
/// Labels for where damage came from; None is -1, so Other is zero.
/// </summary>
public enum DamageSource
{
	None = -1,
	Other,
	Attack,
	Spell,
	Resource,
	Secondary,
	PetGobbo,
	Immolate,
	Barricade,
	CastleArrow,
	CastleLaser,
	CastleSnowball,
	CastleBomb
}
