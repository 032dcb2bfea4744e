using System.Linq;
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
		// The 0.5 s check catches the failed search. After 2 s more, Ann is waiting in her own
		// lobby.
		Assert.Contains("Status: Game not found!", ann.Show());
		GameInstance.Run(2, ann, bob);
		Assert.Contains("Status: Waiting for opponent", ann.Show());
		bob.Execute("call MultiplayerScene.QuickPlay");
		GameInstance.Run(1, ann, bob);
		// [\s\S]* spans line breaks, so any opponent panel number and name slot match as long as
		// Bob's name follows the panel.
		Assert.Matches(@"OpponentPanel_\d[\s\S]*Opponent\dName: Bob", ann.Show());
		GameInstance.Run(3, ann, bob);
		return (ann, bob);
	}

	/// <summary>The player chops safely until a branch can fall on him, then lets it.</summary>
	static void Dies(GameInstance player, params GameInstance[] all)
	{
		// dynamic is used because the tree belongs to the other instance. Index 0 is that player's
		// own tree.
		dynamic tree = player.Find("GameEngine").environment.getTreeManager(0);
		// At most 100 presses, so a player who never dies ends the loop instead of hanging the
		// test.
		for (int i = 0; i < 100 && tree.lumberJack.isAlive(); i++)
		{
			player.Execute("key " + (Trunk.DeadlySide(tree) ? "LeftArrow" : "RightArrow"));
			GameInstance.Run(0.1f, all);
		}
		// A further second lets the round end reach every screen.
		GameInstance.Run(1, all);
	}

	static void BothChoose(GameInstance ann, GameInstance bob)
	{
		// SelectTimber marks the player ready, as Slot4Ready on the other screen shows.
		ann.Execute("call Shop.SelectTimber");
		bob.Execute("call Shop.SelectTimber");
	}

	static void NextRound(GameInstance ann, GameInstance bob)
	{
		// Both players mark ready on the end panel, then 7 s run before the caller chops again.
		ann.Execute("call MultiplayerScene.ToggleReadyEndPanel");
		bob.Execute("call MultiplayerScene.ToggleReadyEndPanel");
		GameInstance.Run(7, ann, bob);
	}

	[Fact]
	public void TwoPlayersPlayAMatchToThreeWins()
	{
		var (ann, bob) = JoinedLobby();
		Assert.Contains("Slot4Name: Ann", bob.Show());
		ann.Execute("call Shop.SelectTimber");
		GameInstance.Run(0.5f, ann, bob);
		// Ann's choice alone shows her as ready on Bob's screen. Round 1 starts only after Bob
		// also chooses.
		Assert.Contains("Slot4Ready: Ready", bob.Show());
		bob.Execute("call Shop.SelectTimber");
		GameInstance.Run(1, ann, bob);
		Assert.Contains("RoundNumber: 1", bob.Show());
		GameInstance.Run(4, ann, bob);
		for (int round = 1; round <= 3; round++)
		{
			// Ann dies every round. On her screen Bob's tally in slot 4 climbs, and on Bob's
			// screen his own tally in slot 1 climbs. Only after round 3 is the match over rather
			// than the round.
			Dies(ann, ann, bob);
			Assert.Contains("Wins4: " + round + "/3", ann.Show());
			Assert.Contains("Wins1: " + round + "/3", bob.Show());
			if (round < 3)
			{
				Assert.Contains("RoundOver: Round over", bob.Show());
				NextRound(ann, bob);
			}
		}
		// The same label, WinLose2, reads lose on Ann's screen and win on Bob's.
		Assert.Contains("WinLose2: You lose", ann.Show());
		Assert.Contains("WinLose2: You win", bob.Show());
		Assert.Contains("MatchOver: Game over", bob.Show());
	}

	/// <summary>Ann chops only safe sides until Bob's stripe runs out: one win for her on both screens.</summary>
	[Fact]
	public void RoundWonByPointsIsCountedOnceOnBothScreens()
	{
		var (ann, bob) = JoinedLobby();
		BothChoose(ann, bob);
		GameInstance.Run(6, ann, bob);
		// Ann chops only on SafeSide, up to 40 times, and stops early if her woodcutter dies or an
		// end label appears. Bob never chops.
		dynamic tree = ann.Find("GameEngine").environment.getTreeManager(0);
		for (int i = 0; i < 40 && tree.lumberJack.isAlive() && !ann.Show().Contains("WinLose"); i++)
		{
			ann.Execute("key " + (Trunk.SafeSide(tree) ? "LeftArrow" : "RightArrow"));
			GameInstance.Run(0.1f, ann, bob);
		}
		GameInstance.Run(1, ann, bob);
		// The win is counted once: 1/3 for Ann in her own slot 1 and in slot 4 on Bob's screen,
		// and 0/3 for Bob on both screens.
		Assert.Contains("Wins1: 1/3", ann.Show());
		Assert.Contains("Wins4: 0/3", ann.Show());
		Assert.Contains("Wins1: 0/3", bob.Show());
		Assert.Contains("Wins4: 1/3", bob.Show());
		Assert.Contains("WinLose2: You lose", bob.Show());
		Assert.Contains("StripePoints1: 0", bob.Show());
		// Cutting the 15 characters of "StripePoints1: " leaves Ann's own score, which must
		// reappear as StripePoints2 on Bob's screen.
		var annScore = ann.Show().Split('\n').First(line => line.StartsWith("StripePoints1: ")).Substring(15);
		Assert.Contains("StripePoints2: " + annScore, bob.Show());
	}

	[Fact]
	public void LeavingTellsTheOtherWhoWaitsAgain()
	{
		var (ann, bob) = JoinedLobby();
		// When Bob leaves, Ann's lobby drops back to waiting with slot 4 empty, and Bob returns to
		// the main menu panels.
		bob.Execute("call MultiplayerScene.LeaveLobby");
		GameInstance.Run(2, ann, bob);
		Assert.Contains("Status: Waiting for opponent.", ann.Show());
		Assert.Contains("Slot4Name: Empty", ann.Show());
		Assert.Contains("Panels: MultiplayerPanel, TitlePanel", bob.Show());
	}

	/// <summary>Bob leaves while he is presented and Carl joins: Carl's presentation runs its full time.</summary>
	[Fact]
	public void LeavingDuringThePresentationDoesNotCutTheNextOne()
	{
		TestGame.NewSteamFolder();
		var ann = new GameInstance(1, "Ann");
		var bob = new GameInstance(2, "Bob");
		var carl = new GameInstance(3, "Carl");
		GameInstance.Run(1, ann, bob, carl);
		ann.Execute("call MultiplayerScene.QuickPlay");
		GameInstance.Run(3, ann, bob, carl);
		bob.Execute("call MultiplayerScene.QuickPlay");
		// The first line of Show lists the open panels. This polls for up to 3 s until Bob's
		// opponent panel appears on Ann's screen.
		for (int i = 0; i < 30 && !ann.Show().Split('\n')[0].Contains("OpponentPanel_2"); i++)
			GameInstance.Run(0.1f, ann, bob, carl);
		GameInstance.Run(0.3f, ann, bob, carl);
		// Bob leaves 0.3 s after his panel appears, and Carl quick-plays 0.3 s later.
		bob.Execute("call MultiplayerScene.LeaveLobby");
		GameInstance.Run(0.3f, ann, bob, carl);
		carl.Execute("call MultiplayerScene.QuickPlay");
		for (int i = 0; i < 30 && !ann.Show().Split('\n')[0].Contains("OpponentPanel_2"); i++)
			GameInstance.Run(0.1f, ann, bob, carl);
		// Carl's panel must still be up, with his name, 2.4 s after it first appears.
		GameInstance.Run(2.4f, ann, bob, carl);
		Assert.Contains("OpponentPanel_2", ann.Show().Split('\n')[0]);
		Assert.Contains("Opponent2Name: Carl", ann.Show());
	}

	[Fact]
	public void QuickPlayJoinsOnlyLobbiesOfItsEdition()
	{
		TestGame.NewSteamFolder();
		var ann = new GameInstance(1, "Ann");
		// Bob runs with --players 4. His quick play must not land in Ann's lobby, so he opens his
		// own, waits for "opponents", and leaves his slot 2 empty.
		var bob = new GameInstance(2, "Bob", "--players", "4");
		GameInstance.Run(1, ann, bob);
		ann.Execute("call MultiplayerScene.QuickPlay");
		GameInstance.Run(3, ann, bob);
		bob.Execute("call MultiplayerScene.QuickPlay");
		GameInstance.Run(3, ann, bob);
		Assert.Contains("Slot4Name: Empty", ann.Show());
		Assert.Contains("Status: Waiting for opponents.", bob.Show());
		Assert.Contains("Slot2Name: Empty", bob.Show());
	}

	[Fact]
	public void InvitedFriendJoinsTheFriendsOnlyLobby()
	{
		TestGame.NewSteamFolder();
		var ann = new GameInstance(1, "Ann");
		var bob = new GameInstance(2, "Bob");
		var carl = new GameInstance(3, "Carl");
		GameInstance.Run(1, ann, bob, carl);
		// Ann's invite and Carl's quick play start together. After 4 s Bob, not Carl, is in Ann's
		// lobby.
		ann.Execute("call MultiplayerScene.InviteFriend");
		carl.Execute("call MultiplayerScene.QuickPlay");
		GameInstance.Run(4, ann, bob, carl);
		Assert.Contains("Slot4Name: Bob", ann.Show());
		Assert.Contains("Slot4Name: Ann", bob.Show());
		Assert.DoesNotContain("Slot4Name: Ann", carl.Show());
		// A second invite, sent through the manager, must leave Ann's panel line unchanged.
		var panels = ann.Show().Split('\n')[0];
		ann.Execute("call MultiplayerManager.InviteFriend");
		GameInstance.Run(2, ann, bob, carl);
		Assert.StartsWith(panels + "\n", ann.Show());
		bob.Execute("call MultiplayerScene.LeaveLobby");
		GameInstance.Run(3, ann, bob, carl);
		Assert.Contains("Panels: MultiplayerPanel, TitlePanel", bob.Show());
		// Once Bob leaves, the freed slot 4 goes to Carl.
		Assert.Contains("Slot4Name: Carl", ann.Show());
	}

	[Fact]
	public void GameFoundWhilePlayingAloneIsJoinedOnRequest()
	{
		TestGame.NewSteamFolder();
		var ann = new GameInstance(1, "Ann");
		var bob = new GameInstance(2, "Bob");
		GameInstance.Run(1, ann, bob);
		// With the search flag set, the arrow key starts a single-player game, and the lobby
		// message reports that no game was found.
		ann.Execute("call GameEngine.set_SearchGameInSingle 1");
		ann.Execute("key RightArrow");
		GameInstance.Run(1, ann, bob);
		Assert.Contains("SingleLobbyMessage: Game not found!", ann.Show());
		bob.Execute("call MultiplayerScene.CreateLobby");
		GameInstance.Run(2, ann, bob);
		// Ann restarts only after Bob's lobby exists, and the search in the new game finds it.
		ann.Execute("call GameEngine.restartGame");
		GameInstance.Run(1, ann, bob);
		Assert.Contains("SingleLobbyMessage: Game found!", ann.Show());
		ann.Execute("call SingleLobbyPanel.JoinGame");
		GameInstance.Run(2, ann, bob);
		Assert.Contains("Slot4Name: Bob", ann.Show());
		Assert.Contains("Slot4Name: Ann", bob.Show());
	}

	/// <summary>
	/// Two players in the four-player edition: the empty slots are filled with dead players, so a round
	/// ends with the first death, and the match ends at three wins.
	/// </summary>
	[Fact]
	public void FourPlayerMatchFillsEmptySlotsAndEndsAtThreeWins()
	{
		var (ann, bob) = JoinedLobby("--players", "4");
		BothChoose(ann, bob);
		GameInstance.Run(1, ann, bob);
		Assert.Contains("StripeFourPoints4", ann.Show());
		// PlayNow starts a round with only two of the four slots taken. Round 1 shows after 2.5 s.
		ann.Execute("call MultiplayerScene.PlayNow");
		GameInstance.Run(2.5f, ann, bob);
		Assert.Contains("RoundNumber: 1", bob.Show());
		GameInstance.Run(3, ann, bob);
		for (int round = 1; round <= 5; round++)
		{
			// Ann dies on odd rounds and Bob on even ones. Bob wins rounds 1, 3 and 5 and Ann wins
			// 2 and 4, so only round 5 ends the match, at 3/3 against 2/3.
			Dies(round % 2 == 1 ? ann : bob, ann, bob);
			Assert.Contains("EndMultiplayerFourPanel", ann.Show());
			Assert.Equal(round == 5, bob.Show().Contains("MatchOver: Game over"));
			if (round < 5)
				NextRound(ann, bob);
		}
		Assert.Contains("Wins1: 3/3", bob.Show());
		Assert.Contains("Wins2: 2/3", bob.Show());
		Assert.Contains("WinLose1: You win", bob.Show());
	}

	[Fact]
	public void KickTimerCountsDownForTheUnreadyPlayerAndStartsTheNextRound()
	{
		var (ann, bob) = JoinedLobby();
		BothChoose(ann, bob);
		GameInstance.Run(6, ann, bob);
		Dies(ann, ann, bob);
		// Only Ann marks ready. Bob's timer shows 09: in slot 4 on Ann's screen and in slot 1 on
		// his own, and 12 s later round 2 starts without him ever marking ready.
		ann.Execute("call MultiplayerScene.ToggleReadyEndPanel");
		GameInstance.Run(0.5f, ann, bob);
		Assert.Contains("Slot4Timer: 09:", ann.Show());
		Assert.Contains("Slot1Timer: 09:", bob.Show());
		GameInstance.Run(12, ann, bob);
		Assert.Contains("RoundNumber: 2", bob.Show());
	}

	[Fact]
	public void VoiceReachesTheOtherMemberUntilItIsTurnedOff()
	{
		var mic = System.IO.Path.GetTempFileName();
		var samples = new byte[11025 * 2];
		for (int i = 0; i < samples.Length; i += 2)
			samples[i + 1] = (byte)(i % 64);
		System.IO.File.WriteAllBytes(mic, samples);
		// The variable is set before JoinedLobby creates the instances, and it is cleared in
		// finally so later tests run without it.
		System.Environment.SetEnvironmentVariable("STEAM_STANDIN_MIC", mic);
		try
		{
			var (ann, bob) = JoinedLobby();
			GameInstance.Run(0.5f, ann, bob);
			Assert.Contains("Slot4Talking: talking", bob.Show());
			// Voice is turned off by changing the setting and then calling
			// UpdateLobbyVoiceChatState. Afterwards Bob's screen shows neither the talking marker
			// nor the voice-chat entry for Ann's slot.
			ann.Execute("call GameEngine.set_VoiceChatEnabled false");
			ann.Execute("call MultiplayerManager.UpdateLobbyVoiceChatState");
			GameInstance.Run(1, ann, bob);
			Assert.DoesNotContain("Slot4Talking", bob.Show());
			Assert.DoesNotContain("Slot4VoiceChat", bob.Show());
		}
		finally
		{
			System.Environment.SetEnvironmentVariable("STEAM_STANDIN_MIC", null);
		}
	}
}
