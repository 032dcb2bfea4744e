/// <summary>
/// The achievements GameEngine's checks unlock. The index gives the Steam name NEW_ACHIEVEMENT_1_index,
/// so add new ones at the end.
/// </summary>
public enum AchievementID
{
	Branch180,
	SpeedyTreeless,
	Steamer,
	AngelVsDevil,
	KilledByPoints
}
