/*
 * Plays single-player woodcutting on tree 0 by calling handleTreeHited or pressing keys, using
 * Trunk to read where the branches are. It checks death, score, input blocking, restart and the
 * replay of remote chops. In Sides, index 0 is the piece at the woodcutter's height and index 1 is
 * the one that drops onto him after a chop.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class WoodcuttingTests
{
	static TreeManager StartSinglePlayer()
	{
		TestGame.NewSteamFolder();
		TestGame.Start();
		TestGame.Run(1);
		return GameEngine.Instance.environment.getTreeManager(0);
	}

	[Fact]
	public void BranchFallingOnTheWoodcutterKillsHimThroughHisCollider()
	{
		var tree = StartSinglePlayer();
		// Chops on SafeSide until the piece above has a branch, and he must survive each chop.
		while (Trunk.Sides(tree)[1] == 0)
		{
			tree.handleTreeHited(Trunk.SafeSide(tree), 1);
			TestGame.Run(0.1f);
			Assert.True(tree.lumberJack.isAlive());
		}
		int points = GameEngine.Instance.GetPlayerPoints(0);
		// Chopping on that branch's side leaves him alive at first. Only after 0.1 s of frames
		// does the falling branch kill him through his collider. The fatal chop still scores, so
		// the end panel shows points + 1.
		tree.handleTreeHited(Trunk.Sides(tree)[1] == -1, 1);
		Assert.True(tree.lumberJack.isAlive());
		TestGame.Run(0.1f);
		Assert.False(tree.lumberJack.isAlive());
		Assert.True(tree.IsLumberjackRip());
		var screen = TestGame.Show();
		Assert.Contains("EndGamePanel", screen);
		Assert.Contains("Score: " + (points + 1), screen);
	}

	[Fact]
	public void WalkingIntoABranchKillsWithoutAChop()
	{
		var tree = StartSinglePlayer();
		// Chops until a branch sits at his own height, then chops on that side. He dies within 0.1
		// s, and the points do not change.
		while (Trunk.Sides(tree)[0] == 0)
		{
			tree.handleTreeHited(Trunk.SafeSide(tree), 1);
			TestGame.Run(0.1f);
		}
		int points = GameEngine.Instance.GetPlayerPoints(0);
		tree.handleTreeHited(Trunk.Sides(tree)[0] == -1, 1);
		TestGame.Run(0.1f);
		Assert.False(tree.lumberJack.isAlive());
		Assert.Equal(points, GameEngine.Instance.GetPlayerPoints(0));
	}

	[Fact]
	public void KeysChopOnlyWhileInputIsAllowedAndStartTheGame()
	{
		var tree = StartSinglePlayer();
		Engine.PressKey(Trunk.SafeSide(tree) ? KeyCode.LeftArrow : KeyCode.RightArrow);
		TestGame.Run(0.1f);
		Assert.Equal(1, GameEngine.Instance.GetPlayerPoints(0));
		Assert.Contains("InGamePanel", TestGame.Show());
		Assert.Contains("Points: 1", TestGame.Show());
		// With input off, the same key press scores nothing, so the points stay at 1.
		tree.InputAllowed = false;
		Engine.PressKey(Trunk.SafeSide(tree) ? KeyCode.LeftArrow : KeyCode.RightArrow);
		TestGame.Run(0.1f);
		Assert.Equal(1, GameEngine.Instance.GetPlayerPoints(0));
	}

	[Fact]
	public void InGameOptionsPauseTheChopsUntilTheyAreHidden()
	{
		var tree = StartSinglePlayer();
		Engine.PressKey(Trunk.SafeSide(tree) ? KeyCode.LeftArrow : KeyCode.RightArrow);
		TestGame.Run(0.1f);
		TestGame.Call("GameEngine.BringInPanel MenuOptionsPanel");
		TestGame.Call("GameOptionsPanel.OnShow");
		Engine.PressKey(Trunk.SafeSide(tree) ? KeyCode.LeftArrow : KeyCode.RightArrow);
		// Both a key and the Horizontal1 axis are tried while the menu is up. Neither chops until
		// hideOptions is called.
		Engine.SetAxis("Horizontal1", Trunk.SafeSide(tree) ? -1 : 1);
		TestGame.Run(0.1f);
		Assert.Equal(1, GameEngine.Instance.GetPlayerPoints(0));
		TestGame.Call("GameEngine.hideOptions");
		Engine.PressKey(Trunk.SafeSide(tree) ? KeyCode.LeftArrow : KeyCode.RightArrow);
		TestGame.Run(0.1f);
		Assert.Equal(2, GameEngine.Instance.GetPlayerPoints(0));
	}

	[Fact]
	public void TreesFromOneSeedGrowAlikeAndReplayedChopsScoreTheSame()
	{
		TestGame.NewSteamFolder();
		TestGame.Start();
		TestGame.Run(1);
		TestGame.Call("LocalMultiplayer.StartMultiplayer");
		TestGame.Run(6);
		var env = GameEngine.Instance.environment;
		// Both trees grow from one seed, so their trunks match piece by piece.
		TreeManager mine = env.getTreeManager(0), remote = env.getTreeManager(1);
		Assert.Equal(Trunk.Sides(mine), Trunk.Sides(remote));

		var directions = new List<byte>();
		// Each direction is chosen on mine before its chop and stored as 1 for left and 0 for
		// right. All twelve are then sent in one message to player 1, whose tree must end with 12
		// points and the same trunk.
		for (int i = 0; i < 12; i++)
		{
			bool left = Trunk.SafeSide(mine);
			directions.Add((byte)(left ? 1 : 0));
			mine.handleTreeHited(left, 1);
		}
		GameEngine.Instance.updateLumberJack(1, new PlayerUpdateMessage(directions.ToArray(), directions.Select(d => (byte)1).ToArray()));
		Assert.Equal(12, GameEngine.Instance.GetPlayerPoints(0));
		Assert.Equal(12, GameEngine.Instance.GetPlayerPoints(1));
		Assert.Equal(Trunk.Sides(mine), Trunk.Sides(remote));
	}

	[Fact]
	public void RestartStartsANewSinglePlayerGame()
	{
		var tree = StartSinglePlayer();
		while (tree.lumberJack.isAlive())
		{
			// Chops under the next falling branch until he dies, then restarts. The new game must
			// have 0 points, a living woodcutter, and a first chop that scores 1.
			tree.handleTreeHited(Trunk.Sides(tree)[1] == -1, 1);
			TestGame.Run(0.1f);
		}
		TestGame.Call("GameEngine.restartGame");
		var screen = TestGame.Show();
		Assert.Contains("InGamePanel", screen);
		Assert.DoesNotContain("EndGamePanel", screen);
		Assert.Contains("Points: 0", screen);
		tree = GameEngine.Instance.environment.getTreeManager(0);
		Assert.True(tree.lumberJack.isAlive());
		tree.handleTreeHited(Trunk.SafeSide(tree), 1);
		Assert.Equal(1, GameEngine.Instance.GetPlayerPoints(0));
	}
}
