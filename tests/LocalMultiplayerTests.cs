/*
 * Drives local two- and four-player rounds in the in-process game. Each test starts a fresh engine
 * on a new Steam folder, calls LocalMultiplayer and MultiplayerScene commands by name, advances
 * frames, and reads the text dump from TestGame.Show. Player 2's death is forced by keying his
 * tree toward the branch that is about to fall.
 */
using UnityEngine;
using Xunit;

public class LocalMultiplayerTests
{
	static void StartRound()
	{
		TestGame.Call("LocalMultiplayer.StartMultiplayer");
		TestGame.Run(6);
	}

	/// <summary>Player 2 chops with his keys until a branch falls on him.</summary>
	static void SecondPlayerDies()
	{
		// Tree 1 is player 2's. The loop presses A whenever DeadlySide reports the left side and D
		// otherwise, until he dies.
		var tree = GameEngine.Instance.environment.getTreeManager(1);
		while (tree.lumberJack.isAlive())
		{
			Engine.PressKey(Trunk.DeadlySide(tree) ? KeyCode.A : KeyCode.D);
			TestGame.Run(0.1f);
		}
	}

	[Fact]
	public void LastWoodcutterStandingWinsAndThreeWinsEndTheMatch()
	{
		TestGame.NewSteamFolder();
		TestGame.Start();
		TestGame.Run(1);
		for (int round = 1; round <= 3; round++)
		{
			StartRound();
			SecondPlayerDies();
			var end = TestGame.Show();
			Assert.Contains("EndMultiplayerGamePanel", end);
			Assert.Contains("Wins1: " + round + "/3", end);
			Assert.Contains("WinLose2: You win", end);
			Assert.Contains("WinLose3: You lose", end);
			// The cup is shown only once player 1 reaches 3 wins, so it must be absent after
			// rounds 1 and 2.
			Assert.Equal(round == 3, end.Contains("Cup2: cup"));
		}
		TestGame.Call("MultiplayerScene.ToggleReadyEndPanel");
		TestGame.Call("MultiplayerScene.RematchYes");
		TestGame.Run(1);
		Assert.Contains("RoundNumber: 1", TestGame.Show());
		TestGame.Call("LocalMultiplayer.EndMultiplayer");
		TestGame.Run(1);
		Assert.Equal(GameMode.SinglePlayer, GameEngine.Instance.mode);
		Assert.Contains("Panels: MultiplayerPanel, TitlePanel", TestGame.Show());
	}

	[Fact]
	public void FourPlayersGetFourTreesAndFourTaps()
	{
		TestGame.NewSteamFolder();
		TestGame.Start();
		TestGame.Run(1);
		// This is set before StartRound, so the round it starts has four players, four tap markers
		// and four trees that accept input.
		TestGame.Call("GameEngine.SetMultiForFour true");
		StartRound();
		Assert.Equal(4, GameEngine.Instance.environment.PlayerCount);
		var screen = TestGame.Show();
		Assert.Contains("TapsPanel", screen);
		Assert.Contains("Tap4: tap", screen);
		for (int i = 0; i < 4; i++)
			Assert.True(GameEngine.Instance.environment.getTreeManager(i).InputAllowed);
	}
}
