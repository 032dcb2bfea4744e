using Xunit;

public class OnlineTests
{
	/// <summary>Ann's quick play finds nothing and makes a lobby; Bob's finds it and joins.</summary>
	static (GameInstance ann, GameInstance bob) JoinedLobby(params string[] args)
	{
		TestGame.NewSteamFolder();
		var ann = new GameInstance(1, "Ann", args);
		var bob = new GameInstance(2, "Bob", args);
		GameInstance.Run(1, ann, bob);
		ann.Execute("call MultiplayerScene.QuickPlay");
		GameInstance.Run(0.5f, ann, bob);
		Assert.Contains("Status: Game not found!", ann.Show());
		GameInstance.Run(2, ann, bob);
		Assert.Contains("Status: Waiting for opponent.", ann.Show());
		bob.Execute("call MultiplayerScene.QuickPlay");
		GameInstance.Run(1, ann, bob);
		Assert.Contains("Opponent2Name: Bob", ann.Show());
		Assert.Contains("OpponentPanel_2", ann.Show());
		GameInstance.Run(3, ann, bob);
		return (ann, bob);
	}

	/// <summary>The player chops safely until a branch can fall on him, then lets it.</summary>
	static void Dies(GameInstance player, params GameInstance[] all)
	{
		dynamic tree = player.Find("GameEngine").environment.getTreeManager(0);
		for (int i = 0; i < 100 && tree.lumberJack.isAlive(); i++)
		{
			int[] sides = Trunk.Sides(tree);
			bool left = sides[1] != 0 ? sides[1] < 0 : Trunk.SafeSide(tree);
			player.Execute("key " + (left ? "LeftArrow" : "RightArrow"));
			GameInstance.Run(0.1f, all);
		}
		GameInstance.Run(1, all);
	}

	[Fact]
	public void TwoPlayersPlayAMatchToThreeWins()
	{
		var (ann, bob) = JoinedLobby();
		Assert.Contains("Slot4Name: Ann", bob.Show());
		ann.Execute("call Shop.SelectTimber");
		GameInstance.Run(0.5f, ann, bob);
		Assert.Contains("Slot4Ready: Ready", bob.Show());
		bob.Execute("call Shop.SelectTimber");
		GameInstance.Run(1, ann, bob);
		Assert.Contains("RoundNumber: 1", bob.Show());
		GameInstance.Run(4, ann, bob);
		for (int round = 1; round <= 3; round++)
		{
			Dies(ann, ann, bob);
			Assert.True(ann.Show().Contains("Wins4: " + round + "/3"), ann.Show());
			Assert.Contains("Wins1: " + round + "/3", bob.Show());
			if (round < 3)
			{
				Assert.Contains("RoundOver: Round over", bob.Show());
				ann.Execute("call MultiplayerScene.ToggleReadyEndPanel");
				bob.Execute("call MultiplayerScene.ToggleReadyEndPanel");
				GameInstance.Run(7, ann, bob);
			}
		}
		Assert.Contains("WinLose2: You lose", ann.Show());
		Assert.Contains("WinLose2: You win", bob.Show());
		Assert.Contains("MatchOver: Game over", bob.Show());
	}
}
