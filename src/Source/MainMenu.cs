public enum HudElement
{
	Health,
	Time,
	Level,
	Wave,
	GobbosLeft,
	Spell,
	Item,
	Kills,
	Buttons,
	ExpBar
}
