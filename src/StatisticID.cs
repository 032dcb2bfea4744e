/*
 * Statistic identifiers, with Count equal to six, plus a delegate for rank updates.
 */
using UnityEngine;

public enum StatisticID
{
	chop_count, 
	death_toll,
	opponents_defeated,
	online_matches_played,
	characters_unlocked,
	player_skill,

	Count
}
public delegate void OnRankUpdated(int newRank, int isGreater);
