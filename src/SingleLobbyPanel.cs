using Steamworks;
using UnityEngine;

/// <summary>
/// Tells a player who is playing alone about the online game the background search found, and joins
/// it on request.
/// </summary>
public class SingleLobbyPanel : MonoBehaviour
{
	public MultiplayerManager multiplayerManager;
	public SpriteText messageText;
	public UIButton joinButton;

	private CSteamID foundLobby;

	public void GameFound(CSteamID lobby)
	{
		foundLobby = lobby;
		Show("Game found!", true);
	}

	public void GameNotFound()
	{
		Show("Game not found!", false);
	}

	public void GameExpired()
	{
		Show("The game has expired!", false);
	}

	private void Show(string message, bool canJoin)
	{
		messageText.Text = message;
		joinButton.gameObject.SetActive(canJoin);
		GameEngine.Instance.BringInPanel(PanelId.SingleLobbyPanel);
	}

	public void JoinGame()
	{
		GameEngine.Instance.DismissPanel(PanelId.SingleLobbyPanel);
		GameEngine.Instance.playClick();
		multiplayerManager.JoinLobbyFromSingleplayer(foundLobby);
	}
}
