using UnityEngine;

/// <summary>
/// The character shop of the lobby (ShopPanel_1): steps through the unlocked characters on player 0's
/// tree, and choosing one makes the player ready. While it is open it shows the kick timer.
/// </summary>
public class Shop : MonoBehaviour
{
	public SpriteText nameText;
	public SpriteText playerTimer;

	private int currentId;

	/// <summary>
	/// The character shown; setting it also makes it the player's character.
	/// </summary>
	public int CurrentLumberId
	{
		get { return currentId; }
		set
		{
			currentId = value;
			GameEngine.Instance.CurrentLumber = value;
		}
	}

	public void OnShow()
	{
		currentId = GameEngine.Instance.CurrentLumber;
		HideTimerText();
		ShowCurrent();
	}

	public void NextTimber()
	{
		Step(1);
	}

	public void PrevTimber()
	{
		Step(-1);
	}

	private void Step(int direction)
	{
		int count = GameEngine.Instance.lumberjacks.Length;
		do
		{
			currentId = (currentId + direction + count) % count;
		} while (!GameEngine.Instance.IsUnlocked(currentId));
		GameEngine.Instance.playClick();
		ShowCurrent();
	}

	private void ShowCurrent()
	{
		nameText.Text = GameEngine.Instance.lumberjacks[currentId].name;
		GameEngine.Instance.multiplayerScene.SetUpLumberJack(currentId, 0, false, true);
	}

	public void SelectTimber()
	{
		CurrentLumberId = currentId;
		GameEngine.Instance.playClick();
		GameEngine.Instance.multiplayerScene.OnTimberSelected();
	}

	/// <summary>
	/// Closes the shop keeping the character shown.
	/// </summary>
	public void HideOnlyShop()
	{
		HideTimerText();
		CurrentLumberId = currentId;
	}

	/// <summary>
	/// Puts the player's own character back on the tree in place of a shown one.
	/// </summary>
	public void RestoreTimber()
	{
		currentId = GameEngine.Instance.CurrentLumber;
		GameEngine.Instance.multiplayerScene.SetUpLumberJack(currentId, 0, false, false);
	}

	public void ShowTimerText()
	{
		playerTimer.gameObject.SetActive(true);
	}

	public void HideTimerText()
	{
		playerTimer.gameObject.SetActive(false);
	}

	public void UpdateTimer(float value)
	{
		if (playerTimer.gameObject.activeSelf && value > 0f)
		{
			playerTimer.Text = string.Format("{0:00}:{1:00}", Mathf.FloorToInt(value), Mathf.FloorToInt((value - Mathf.FloorToInt(value)) * 100f));
		}
	}
}
