/*
 * Drives the game in-process through TestGame and Engine and checks three behaviours. Outline
 * copies of the avatar name follow its text and position. A broken settings file is logged as an
 * error and falls back to the normal skin. Chop keys score nothing while the platform overlay is
 * open.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class ComponentTests
{
	[Fact]
	public void OutlineCopiesFollowAChangedText()
	{
		TestGame.NewSteamFolder();
		TestGame.Start();
		TestGame.Run(1);
		var name = GameEngine.Instance.avatarPanel.nameValue;
		Assert.Equal(8, name.transform.childCount);
		name.text = "Zed";
		name.transform.position = new Vector3(2, 3, 0);
		// One frame lets the copies pick up the new text and position before they are checked.
		TestGame.Run(TestGame.FrameTime);
		for (int i = 0; i < 8; i++)
			Assert.Equal("Zed", name.transform.GetChild(i).GetComponent<TextMesh>().text);
		// With the name moved to (2, 3), the expected offsets are: copy 0 at (0, +1), copy 2 at
		// (+1, 0) and copy 5 at (-1, -1).
		Assert.Equal("(2.00, 4.00, 0.00)", name.transform.GetChild(0).position.ToString());
		Assert.Equal("(3.00, 3.00, 0.00)", name.transform.GetChild(2).position.ToString());
		Assert.Equal("(1.00, 2.00, 0.00)", name.transform.GetChild(5).position.ToString());
	}

	/// <summary>The shipped settings.txt is read without an error; a broken one is reported and gives the normal skin.</summary>
	[Fact]
	public void SettingsFileIsReadAndABrokenOneIsReported()
	{
		var path = Path.Combine(Application.streamingAssetsPath, "settings.txt");
		var shipped = File.ReadAllText(path);
		var log = new StringWriter();
		var stdout = System.Console.Out;
		System.Console.SetOut(log);
		try
		{
			Engine.Reset();
			Assert.Equal(GameSkin.Normal, Settings.Skin);
			Assert.DoesNotContain("[Error]", log.ToString());
			// Truncated JSON makes parsing fail. The finally block restores both the shipped file
			// and standard output, so later tests see them unchanged.
			File.WriteAllText(path, "{ \"skin\": ");
			Engine.Reset();
			Assert.Equal(GameSkin.Normal, Settings.Skin);
			Assert.Contains("[Error]", log.ToString());
		}
		finally
		{
			System.Console.SetOut(stdout);
			File.WriteAllText(path, shipped);
		}
	}

	[Fact]
	public void ChopsAreIgnoredWhileTheOverlayIsOpen()
	{
		TestGame.NewSteamFolder();
		TestGame.Start();
		TestGame.Run(1);
		var tree = GameEngine.Instance.environment.getTreeManager(0);
		TestGame.Call("SteamPlatform.ShowLeaderboards");
		TestGame.Run(0.1f);
		Assert.True(Platform.Current.IsOverlayActive());
		Engine.PressKey(Trunk.SafeSide(tree) ? KeyCode.LeftArrow : KeyCode.RightArrow);
		TestGame.Run(0.1f);
		Assert.Equal(0, GameEngine.Instance.GetPlayerPoints(0));
		TestGame.Run(1);
		Assert.False(Platform.Current.IsOverlayActive());
		Engine.PressKey(Trunk.SafeSide(tree) ? KeyCode.LeftArrow : KeyCode.RightArrow);
		TestGame.Run(0.1f);
		Assert.Equal(1, GameEngine.Instance.GetPlayerPoints(0));
	}
}
