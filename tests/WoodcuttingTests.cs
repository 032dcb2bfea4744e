using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class WoodcuttingTests
{
	/// <summary>The branch side of each piece of the trunk from the bottom: -1 left, 0 none, 1 right.</summary>
	static int[] Sides(TreeManager tree)
	{
		return Enumerable.Range(0, tree.transform.childCount).Select(i => tree.transform.GetChild(i))
			.Where(t => t.name == "Piece" && t.gameObject.activeSelf).OrderBy(t => t.localPosition.y)
			.Select(t => t.childCount == 0 ? 0 : t.GetChild(0).localPosition.x < 0 ? -1 : 1).ToArray();
	}

	/// <summary>The side with no branch at the woodcutter's height, nor one to fall on him after the chop.</summary>
	static bool SafeSide(TreeManager tree)
	{
		var sides = Sides(tree);
		return sides[0] == 1 || sides[1] == 1;
	}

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
		while (Sides(tree)[1] == 0)
		{
			tree.handleTreeHited(SafeSide(tree), 1);
			TestGame.Run(0.1f);
			Assert.True(tree.lumberJack.isAlive());
		}
		int points = GameEngine.Instance.GetPlayerPoints(0);
		tree.handleTreeHited(Sides(tree)[1] == -1, 1);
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
		while (Sides(tree)[0] == 0)
		{
			tree.handleTreeHited(SafeSide(tree), 1);
			TestGame.Run(0.1f);
		}
		int points = GameEngine.Instance.GetPlayerPoints(0);
		tree.handleTreeHited(Sides(tree)[0] == -1, 1);
		TestGame.Run(0.1f);
		Assert.False(tree.lumberJack.isAlive());
		Assert.Equal(points, GameEngine.Instance.GetPlayerPoints(0));
	}

	[Fact]
	public void KeysChopOnlyWhileInputIsAllowedAndStartTheGame()
	{
		var tree = StartSinglePlayer();
		Engine.PressKey(SafeSide(tree) ? KeyCode.LeftArrow : KeyCode.RightArrow);
		TestGame.Run(0.1f);
		Assert.Equal(1, GameEngine.Instance.GetPlayerPoints(0));
		Assert.Contains("InGamePanel", TestGame.Show());
		Assert.Contains("Points: 1", TestGame.Show());
		tree.InputAllowed = false;
		Engine.PressKey(SafeSide(tree) ? KeyCode.LeftArrow : KeyCode.RightArrow);
		TestGame.Run(0.1f);
		Assert.Equal(1, GameEngine.Instance.GetPlayerPoints(0));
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
		TreeManager mine = env.getTreeManager(0), remote = env.getTreeManager(1);
		Assert.Equal(Sides(mine), Sides(remote));

		var directions = new List<byte>();
		for (int i = 0; i < 12; i++)
		{
			bool left = SafeSide(mine);
			directions.Add((byte)(left ? 1 : 0));
			mine.handleTreeHited(left, 1);
		}
		GameEngine.Instance.updateLumberJack(1, new PlayerUpdateMessage(directions.ToArray(), directions.Select(d => (byte)1).ToArray()));
		Assert.Equal(12, GameEngine.Instance.GetPlayerPoints(0));
		Assert.Equal(12, GameEngine.Instance.GetPlayerPoints(1));
		Assert.Equal(Sides(mine), Sides(remote));
	}

	[Fact]
	public void RestartStartsANewSinglePlayerGame()
	{
		var tree = StartSinglePlayer();
		while (tree.lumberJack.isAlive())
		{
			tree.handleTreeHited(Sides(tree)[1] == -1, 1);
			TestGame.Run(0.1f);
		}
		TestGame.Call("GameEngine.restartGame");
		var screen = TestGame.Show();
		Assert.Contains("InGamePanel", screen);
		Assert.DoesNotContain("EndGamePanel", screen);
		Assert.Contains("Points: 0", screen);
		tree = GameEngine.Instance.environment.getTreeManager(0);
		Assert.True(tree.lumberJack.isAlive());
		tree.handleTreeHited(SafeSide(tree), 1);
		Assert.Equal(1, GameEngine.Instance.GetPlayerPoints(0));
	}
}
