/*
 * Drives one opponent card in multiplayer: it shows rank, skill, name and avatar, and runs one of
 * two coroutines for a given Steam ID. WaitForOpponentData polls the MultiplayerManager until the
 * lobby member validates or ten seconds pass. StartPresentation shows the panel for 2.8 seconds.
 * Each coroutine reports back to the manager when it finishes, and isPlaying is true while either
 * one runs. StartPresentation does not set multiManager, so WaitForOpponentData must be called
 * first.
 */
using System.Collections;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

public class OpponentPanel : MonoBehaviour
{
    public PanelId panelId;
    public UIPanel opponentPanel;

	public SpriteText bestScoreText;
	public SpriteText winsScoreText;
	public TextMesh playerNameText;
	public Renderer playerAvatar;
    private ulong steamId;
    private   MultiplayerManager multiManager;
    private bool isPlaying = false;

	/// <summary>
	/// The four-player layout adds the caller's offset to 32.85; any other layout uses a fixed
	/// 22.85 and ignores offset.
	/// </summary>
	public void UpdatePosition(bool isMultiFour, float offset)
	{
		if (isMultiFour)
		{
			GameEngine.Instance.ReposTransitions(opponentPanel, UIPanelManager.SHOW_MODE.RIGHT, 32.85f + offset, true);
		}
		else
		{
			GameEngine.Instance.ReposTransitions(opponentPanel, UIPanelManager.SHOW_MODE.RIGHT, 22.85f, true);
		}
	}
    public void UpdateInfo(int rank, int skill,string name, Texture avatarTex)
    {
        bestScoreText.Text = rank.ToString();
        winsScoreText.Text = skill.ToString();
        string shortName = name;
        // Names of 16 or more characters are cut to 16 and get "..." appended. A 20-character name
        // shows its first 16 characters plus "...", and an exactly 16-character name also gains
        // "...".
        if (shortName.Length >= 16)
        {
            shortName = shortName.Substring(0, 16);
            shortName = string.Format("{0}...", shortName);
        }
        playerNameText.text = shortName;
        playerAvatar.material.mainTexture = avatarTex;
    }

    public bool IsPlaying
    {
        get
        {
            return this.isPlaying;
        }
    }
    public void WaitForOpponentData(ulong steamId, MultiplayerManager manager)
    {
        multiManager = manager;
        this.steamId = steamId;
        // Started by name so that StopCoroutine("WaitForData") can stop it.
        StartCoroutine("WaitForData");
    }

    public void StopWaitingForOpponentData()
    {
        StopCoroutine("WaitForData");
        isPlaying = false;
    }

    IEnumerator WaitForData()
    {
        CSteamID _steamID = new CSteamID(steamId);
        isPlaying = true;
        float startTime = Time.realtimeSinceStartup;
        bool exit = false;
        // Polls once per frame. On timeout the lobby is left and the loop breaks, yet
        // OnOpponentDataReceived still runs after the loop.
        do
        {
            exit = multiManager.RefreshAndValidateLobbyMember(_steamID);
            float currTime = Time.realtimeSinceStartup - startTime;
            if (currTime > 10.0f)
            {
                Debug.LogError("TimeOut! Failed to refresh lobby member!");
                multiManager.LeaveLobby();
                break;
            }
            if(!exit)
            {
                yield return null;
            }
        } while (!exit);
        isPlaying = false;
        multiManager.OnOpponentDataReceived(steamId);
    }

    public void StartPresentation(ulong steamId)
    {
        this.steamId = steamId;
        StartCoroutine("OpponentPresentation");
    }

	public void StopPresentation()
	{
		StopCoroutine("OpponentPresentation");
		GameEngine.Instance.DismissPanel(this.panelId);
		isPlaying = false;
	}
	/// <summary>
	/// OnPresentationEnded runs before StopPresentation dismisses the panel.
	/// </summary>
	IEnumerator OpponentPresentation()
	{
		isPlaying = true;
		GameEngine.Instance.BringInPanel(this.panelId);
		yield return new WaitForSeconds(2.8f);
		isPlaying = false;
		multiManager.OnPresentationEnded(steamId);
		StopPresentation();
	}
}
