/*
 * Kinds of unlock condition, numbered from 0 in order, so inserting or reordering entries changes
 * the underlying value of every later entry.
 */
using UnityEngine;

public enum UnlockType
{
	Unlocked,
	BestAndTotal,
	ScoreInRow,
	GameRuns,
	MultiplayerGames,
	RoundsInRow,
	MatchesInRow,
	PlayedTime,
	ScoreInGames,
	MultiplayerScore,
	LikeType,
	DeathType,
	ZombieType,
	KrugerType,
	DevilType,
	SasquatchType,
	CleanerType,
	KevinType,
	SweetieType,
	ClimberType,
	TimberHookType,
	OneSideChopsCount
}
