/*
 * Checks player statistics: skill from rated matches, rank from the uploaded skill, character
 * unlocks, and leaderboard uploads after single-player games. StartAs signs in a given user and
 * starts a fresh engine on the current folder, so two users can share one board within a test.
 */
using Xunit;

public class StatsTests
{
	static void StartAs(ulong user, string name)
	{
		TestGame.SignIn(user, name);
		TestGame.Start();
		TestGame.Run(1);
	}

	/// <summary>A win counts 1 - difference / 1000 of a win, from half a win up to two.</summary>
	[Fact]
	public void SkillComesFromRatedMatchesAndWeighsWinsBySkillDifference()
	{
		TestGame.NewSteamFolder();
		StartAs(1, "Ann");
		var engine = GameEngine.Instance;
		Assert.Equal(-1, engine.UpdatePlayerSkill());
		// Skill is weighted wins per rated match times 1000, and -1 before any win. With 3
		// matches, a win at -400 weighs 1.4, giving 467. A win at 2000 would weigh -1 and is
		// raised to 0.5, so 1.9/3 gives 633. A win at -3000 would weigh 4 and is capped at 2, so
		// 3.9/3 gives 1300.
		MultiplayerScene.Set_TotalMatches_SKILL(3);
		engine.IncreaseMultiWins(2, -400);
		Assert.Equal(467, engine.UpdatePlayerSkill());
		engine.IncreaseMultiWins(2, 2000);
		Assert.Equal(633, engine.UpdatePlayerSkill());
		engine.IncreaseMultiWins(2, -3000);
		Assert.Equal(1300, engine.UpdatePlayerSkill());
	}

	[Fact]
	public void UploadedRankReachesTheAvatarPanelAndTheEndPanel()
	{
		TestGame.NewSteamFolder();
		StartAs(2, "Bob");
		// Bob, with one win in one match, uploads skill 1000 and ranks first.
		MultiplayerScene.Set_TotalMatches_SKILL(1);
		GameEngine.Instance.IncreaseMultiWins(1, 0);
		GameEngine.Instance.UpdatePlayerSkill(true);
		TestGame.Run(0.5f);
		Assert.Contains("PlayerRank: 1", TestGame.Show());

		StartAs(1, "Ann");
		var engine = GameEngine.Instance;
		MultiplayerScene.Set_TotalMatches_SKILL(2);
		// Ann's 1/2, skill 500, ranks her second behind Bob.
		engine.IncreaseMultiWins(2, 0);
		engine.UpdatePlayerSkill(true);
		TestGame.Run(0.5f);
		Assert.Contains("PlayerRank: 2", TestGame.Show());
		Assert.Contains("PlayerSkill: 500", TestGame.Show());

		engine.mode = GameMode.NetworkMultiplayer;
		engine.BringInEndMultiplayerPanel();
		TestGame.Run(0.1f);
		// The end panel is given her current rank of 2. A win at -1000 weighs 2, so 3/2 gives
		// 1500, which puts her above Bob and shows as +1.
		engine.endMuliplayerPanel.lastRankValue = engine.LastRank;
		engine.IncreaseMultiWins(2, -1000);
		engine.UpdatePlayerSkill(true);
		TestGame.Run(0.5f);
		Assert.Contains("RankChange: +1", TestGame.Show());
		Assert.Equal(1, engine.LastRank);
	}

	[Fact]
	public void CharactersUnlockWhenTheirConditionIsMet()
	{
		TestGame.NewSteamFolder();
		StartAs(1, "Ann");
		var engine = GameEngine.Instance;
		int runner = System.Array.FindIndex(engine.lumberjacks, l => l.unlockType == UnlockType.GameRuns);
		// unlockValue - 1 plays leave the character locked, and ValidateCurrentLumberID sets a
		// locked choice back to 0. The next play unlocks it.
		for (int i = 1; i < engine.lumberjacks[runner].unlockValue; i++)
			engine.IncreaseTimberPlayCount(0);
		Assert.False(engine.IsUnlocked(runner));
		engine.CurrentLumber = runner;
		engine.ValidateCurrentLumberID();
		Assert.Equal(0, engine.CurrentLumber);
		engine.IncreaseTimberPlayCount(0);
		Assert.True(engine.IsUnlocked(runner));
		Assert.Equal(3, Platform.Current.GetIntUserStat(StatisticID.characters_unlocked));

		int climber = System.Array.FindIndex(engine.lumberjacks, l => l.unlockType == UnlockType.ClimberType);
		// After rank 5, a rank of 7 unlocks nothing, while a rank of 3 unlocks the climber.
		engine.LastRank = 5;
		engine.CheckClimberUnlock(7);
		Assert.False(engine.IsUnlocked(climber));
		engine.CheckClimberUnlock(3);
		Assert.True(engine.IsUnlocked(climber));
	}

	static int Downloaded(LeaderboardID board)
	{
		int score = -1;
		// Requests only the entry at position 0. The 0.2 s run lets the callback set the score,
		// which stays -1 if nothing arrived.
		Platform.Current.DownloadLeaderboardEntries(board, 0, 0, entries => score = entries[0].m_nScore);
		TestGame.Run(0.2f);
		return score;
	}

	/// <summary>Two single-player games: the top score keeps the better one, the total chops add up.</summary>
	[Fact]
	public void SinglePlayerGamesReportTheirScoreAndTheTotalChops()
	{
		TestGame.NewSteamFolder();
		StartAs(1, "Ann");
		var scores = new int[2];
		for (int game = 0; game < 2; game++)
		{
			var tree = GameEngine.Instance.environment.getTreeManager(0);
			// Game 0 makes 3 chops on SafeSide and game 1 makes 8, so the two scores differ. Each
			// game then chops on the side of the next branch until it falls on the woodcutter.
			for (int i = 0; i < 3 + game * 5; i++)
				tree.handleTreeHited(Trunk.SafeSide(tree), 1);
			while (tree.lumberJack.isAlive())
			{
				tree.handleTreeHited(Trunk.Sides(tree)[1] == -1, 1);
				TestGame.Run(0.1f);
			}
			// The points are read before restartGame starts the next game.
			scores[game] = GameEngine.Instance.GetPlayerPoints(0);
			TestGame.Call("GameEngine.restartGame");
		}
		TestGame.Run(0.5f);
		Assert.Equal(System.Math.Max(scores[0], scores[1]), Downloaded(LeaderboardID.leaderboards_topscore));
		Assert.Equal(scores[0] + scores[1], Downloaded(LeaderboardID.leaderboards_totalchunks));
	}
}
