/*
 * Exercises the options panels in the live game. A toggle on the main options panel takes effect
 * at once but is saved only through Apply and its confirmation. Restart quits the engine and
 * starts again on the same Steam folder, so only saved settings come back. Other tests cover the
 * ten-second apply countdown, the two-step skill reset, help paging and the in-game options panel.
 */
using UnityEngine;
using Xunit;

public class OptionsTests
{
	static void StartGame()
	{
		TestGame.Start();
		TestGame.Run(1);
	}

	static void Restart()
	{
		// The Steam folder is not replaced, so the new start reads whatever the previous one
		// saved.
		Engine.Quit();
		StartGame();
	}

	static string ShowOptions()
	{
		TestGame.Call("GameEngine.BringInPanel OptionsPanel");
		TestGame.Call("OptionsPanel.OnShow");
		return TestGame.Show();
	}

	[Fact]
	public void AppliedMusicChoiceSurvivesARestartAndARestoredOneDoesNot()
	{
		TestGame.NewSteamFolder();
		StartGame();
		// The button's id follows the state: MusicOff while music is on, MusicOn while it is off.
		Assert.Contains("MusicOff: Music: on", ShowOptions());
		TestGame.Call("OptionsPanel.TurnMusicOff");
		Assert.False(GameEngine.Instance.playingMusic);
		Assert.Contains("Apply: Apply", TestGame.Show());
		// Apply followed by ApplyYes is what makes the choice survive Restart.
		TestGame.Call("ResolutionChanger.Apply");
		TestGame.Call("ApplyPanel.ApplyYes");
		Restart();
		Assert.Contains("MusicOn: Music: off", ShowOptions());
		Assert.DoesNotContain("Apply: Apply", TestGame.Show());
		// Turning music on and then restoring leaves the saved off state in place, as the next
		// restart shows.
		TestGame.Call("OptionsPanel.TurnMusicOn");
		TestGame.Call("OptionsPanel.RestoreSettings");
		TestGame.Call("GameEngine.DismissPanel OptionsPanel");
		Restart();
		Assert.Contains("MusicOn: Music: off", ShowOptions());
	}

	[Fact]
	public void ApplyCountdownRevertsTheResolutionAndTheMusicAfterTenSeconds()
	{
		TestGame.NewSteamFolder();
		StartGame();
		ShowOptions();
		// At start there is no next resolution. PrevResolution takes the width from 1920 to 1600,
		// as the later checks show.
		Assert.DoesNotContain("NextResolution", TestGame.Show());
		TestGame.Call("OptionsPanel.TurnMusicOff");
		TestGame.Call("ResolutionChanger.PrevResolution");
		TestGame.Call("ResolutionChanger.SetWindowed");
		TestGame.Call("ResolutionChanger.Apply");
		Assert.Equal(1600, Screen.width);
		Assert.False(Screen.fullScreen);
		// 1.1 s after Apply the countdown reads 9 seconds. At 9.3 s the change still stands. By
		// 10.3 s the width, full screen and music are all reverted, and the apply controls are
		// gone.
		TestGame.Run(1.1f);
		Assert.Contains("ApplyCountdown: Reset in 9 seconds.", TestGame.Show());
		TestGame.Run(8.2f);
		Assert.Equal(1600, Screen.width);
		TestGame.Run(1);
		Assert.Equal(1920, Screen.width);
		Assert.True(Screen.fullScreen);
		Assert.True(GameEngine.Instance.playingMusic);
		Assert.Contains("MusicOff: Music: on", TestGame.Show());
		Assert.DoesNotContain("Apply: Apply", TestGame.Show());
		Assert.DoesNotContain("ApplyPanel", TestGame.Show());
	}

	/// <summary>A panel without a resolution changer saves a toggle at once.</summary>
	[Fact]
	public void WithoutAResolutionChangerAToggleIsSavedAtOnce()
	{
		TestGame.NewSteamFolder();
		StartGame();
		ShowOptions();
		var options = Object.FindObjectOfType<OptionsPanel>();
		// With no resolution changer, TurnMusicOff by itself is saved, and the restart shows music
		// off without any Apply.
		options.resChanger = null;
		options.TurnMusicOff();
		Restart();
		Assert.Contains("MusicOn: Music: off", ShowOptions());
	}

	[Fact]
	public void ResetAsksTwiceBeforeItClearsTheSkill()
	{
		TestGame.NewSteamFolder();
		StartGame();
		MultiplayerScene.Set_TotalMatches_SKILL(2);
		// One win at difference 0 over 2 rated matches gives skill 500.
		GameEngine.Instance.IncreaseMultiWins(7, 0);
		Assert.Equal(500, GameEngine.Instance.UpdatePlayerSkill());
		ShowOptions();
		TestGame.Call("OptionsPanel.OnResetButton");
		// No closes the panel and clears nothing. The first Yes only asks the second question, and
		// skill stays at 500 until the second Yes sets it to -1, shown as ---.
		TestGame.Call("OptionsPanel.ResetNo");
		Assert.DoesNotContain("ResetPanel", TestGame.Show());
		TestGame.Call("OptionsPanel.OnResetButton");
		TestGame.Call("OptionsPanel.ResetYes");
		Assert.Contains("ResetQuestion: This action cannot be undone, are you really sure?", TestGame.Show());
		Assert.Equal(500, GameEngine.Instance.UpdatePlayerSkill());
		TestGame.Call("OptionsPanel.ResetYes");
		Assert.Equal(-1, GameEngine.Instance.UpdatePlayerSkill());
		Assert.DoesNotContain("ResetPanel", TestGame.Show());
		Assert.Contains("PlayerSkill: ---", TestGame.Show());
	}

	[Fact]
	public void HelpPagesStepWithTheEndButtonsDisabled()
	{
		TestGame.NewSteamFolder();
		StartGame();
		TestGame.Call("GameEngine.BringInPanel HelpPanel");
		TestGame.Call("HelpPanel.OnShow");
		var help = Object.FindObjectOfType<HelpPanel>();
		// Page 1 disables Prev. Two Next calls reach page 3, where only its text shows and Next is
		// disabled. Prev returns to page 2 and enables Next again.
		Assert.Equal(UIButton.CONTROL_STATE.DISABLED, help.prevBtn.controlState);
		TestGame.Call("HelpPanel.NextButton");
		TestGame.Call("HelpPanel.NextButton");
		Assert.Contains("HelpText3: Help page 3", TestGame.Show());
		Assert.DoesNotContain("HelpText2", TestGame.Show());
		Assert.Equal(UIButton.CONTROL_STATE.DISABLED, help.nextBtn.controlState);
		TestGame.Call("HelpPanel.PrevButton");
		Assert.Contains("HelpText2: Help page 2", TestGame.Show());
		Assert.Equal(UIButton.CONTROL_STATE.NORMAL, help.nextBtn.controlState);
	}

	[Fact]
	public void InGameOptionsAreSavedAtOnce()
	{
		TestGame.NewSteamFolder();
		StartGame();
		TestGame.Call("GameEngine.BringInPanel MenuOptionsPanel");
		TestGame.Call("GameOptionsPanel.OnShow");
		// Unlike the main options panel, the in-game sound toggle survives a restart with no Apply
		// step.
		TestGame.Call("GameOptionsPanel.TurnAudioOff");
		Assert.False(GameEngine.Instance.playingSound);
		Assert.Contains("GameSoundOn: Sound: off", TestGame.Show());
		Restart();
		Assert.False(GameEngine.Instance.playingSound);
	}
}
