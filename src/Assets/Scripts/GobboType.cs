/// <summary>
/// Kinds of gobbo, numbered from zero in declared order, Normal through Loot.
/// </summary>
public enum GobboType
{
	Normal,
	Fast,
	Slow,
	Boss,
	Loot
}
