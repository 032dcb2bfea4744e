/*
 * Leaderboard identifiers; the trailing Count equals the number of boards, four.
 */
using UnityEngine;

public enum LeaderboardID
{
	leaderboards_multitopscore, 
	leaderboards_topscore,
	leaderboards_totalchunks,
	leaderboards_skill,

	Count
}
