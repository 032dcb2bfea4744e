/*
 * Checks what a start shows: the main menu with the signed-in name and no rank or skill yet. It
 * also checks that -startover ignores a profile saved by an earlier run of the separate example
 * process.
 */
using Xunit;

public class StartTests
{
	[Fact]
	public void StartShowsTheMainMenuWithThePersonaName()
	{
		TestGame.NewSteamFolder(11, "Ann");
		TestGame.Start();
		TestGame.Run(1);
		var screen = TestGame.Show();
		Assert.Contains("TitlePanel", screen);
		Assert.Contains("MultiplayerPanel", screen);
		Assert.Contains("AvatarPanel", screen);
		Assert.Contains("PlayerName: Ann", screen);
		Assert.Contains("PlayerRank: ---", screen);
		Assert.Contains("PlayerSkill: ---", screen);
	}

	[Fact]
	public void StartoverIgnoresTheSavedProfile()
	{
		TestGame.NewSteamFolder();
		var options = "call GameEngine.BringInPanel OptionsPanel\ncall OptionsPanel.OnShow\n";
		TestGame.RunExample("", "wait 1\n" + options + "call OptionsPanel.TurnMusicOff\ncall ResolutionChanger.Apply\ncall ApplyPanel.ApplyYes\nquit\n");
		// Both runs inherit STEAM_STANDIN_DIR, so the second run would see the saved music-off
		// setting if -startover did not skip it.
		Assert.Contains("MusicOff: Music: on", TestGame.RunExample("-startover", "wait 1\n" + options + "show\nquit\n"));
	}
}
