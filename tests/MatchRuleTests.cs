/*
 * Checks the match-end rule without playing. RoundEndWithWins starts a fresh game, writes the
 * private playerWins array of 8 by reflection, and ends a network round directly.
 */
using System.Reflection;
using UnityEngine;
using Xunit;

public class MatchRuleTests
{
	static string RoundEndWithWins(params int[] wins)
	{
		TestGame.NewSteamFolder();
		TestGame.Start();
		TestGame.Run(1);
		var manager = Object.FindObjectOfType<MultiplayerManager>();
		var playerWins = new int[8];
		wins.CopyTo(playerWins, 0);
		typeof(MultiplayerManager).GetField("playerWins", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(manager, playerWins);
		GameEngine.Instance.mode = GameMode.NetworkMultiplayer;
		manager.multiplayerScene.OnMultiplayerRoundEnd(0);
		return TestGame.Show();
	}

	[Fact]
	public void MatchEndsAtThreeWinsButNotOnATie()
	{
		// A 3 to 3 tie stays a round. 4 to 3 ends the match, showing 4/3. 2 to 0 stays a round.
		Assert.Contains("RoundOver: Round over", RoundEndWithWins(3, 3));
		var end = RoundEndWithWins(4, 3);
		Assert.Contains("MatchOver: Game over", end);
		Assert.Contains("Wins1: 4/3", end);
		Assert.Contains("WinLose2: You win", end);
		Assert.Contains("RoundOver: Round over", RoundEndWithWins(2, 0));
	}
}
