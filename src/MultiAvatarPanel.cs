/*
 * Shows one player slot in the lobby: avatar texture, frame tint for the owner, name, rank, skill,
 * ready text, a countdown and voice chat icons. Voice chat icons appear only while three things
 * hold: this panel's voiceChatEnabled, GameEngine's VoiceChatEnabled, and containsValidPlayer,
 * which RefreshName sets and ResetName clears. Start waits for Steam before applying the voice
 * chat state. Every change to rank, skill or name text calls UpdateSkillTextPosition, which lays
 * the labels out again from the rendered widths, mirrored for left-side panels.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class MultiAvatarPanel : MonoBehaviour 
{
	public bool isLocalPlayer;
	public bool isLeft;

    /// <summary>
    /// Frame tints used by RefreshAvatarFrame: black for members, orange for the lobby owner.
    /// </summary>
    private Color lobbyMemberColor = Color.black;
    private Color lobbyOwnerColor = new Color(255f / 255f, 142f / 255f, 0f / 255f, 1);
	public EZScreenPlacement screenPlacement;
	public UIPanel avatarPanel;

	public Renderer[] avatarRenderer;
    public Renderer[] avatarRamka;

	public TextMesh avatarName;
	public SpriteText avatarSkill;
	public SpriteText avatarRank;
	public SpriteText avatarReadyText;

	public Renderer playerSkill;
	public Renderer playerRank;
	
	public Texture2D avatarDefaultTex;

	public SpriteText playerTimer;
    
	/// <summary>
	/// While this is false, the voice chat icons stay hidden.
	/// </summary>
	bool containsValidPlayer;
	
	public bool VoiceChatEnabled { get { return voiceChatEnabled; } }
    public bool ContainsValidPlayer { get { return containsValidPlayer; } }

	//voice Chat
	private bool voiceChatEnabled;

	private bool voiceChatActive;
    private bool isBlinkingChatWaves;

	public GameObject voiceChatParent;

	public GameObject voiceChatOn;
	public GameObject voiceChatOff;

	public GameObject voiceChatWave1;
	public GameObject voiceChatWave2;

	public GameObject voiceChatIndicator;

    /// <summary>
    /// Steam IDs whose names RefreshName draws in yellow.
    /// </summary>
    List<ulong> yellowNicks;

    private void Awake()
    {
        yellowNicks = new List<ulong>();
        yellowNicks.Add(76561198084008988);
        yellowNicks.Add(76561197968960016);
        yellowNicks.Add(76561197995610372);
        yellowNicks.Add(76561197985542569);  
    }

    /// <summary>
    /// Waits one frame at a time until Steam is initialised, then applies the global voice chat
    /// setting and resets the icons to their idle state.
    /// </summary>
    IEnumerator Start()
    {
        while (!SteamManager.Initialized)
            yield return null;

        SetVoiceChatEnabled(GameEngine.Instance.VoiceChatEnabled);
        SetVoiceChatIndicator(true);

        SetVoiceChatActive(false);
        SetVoiceChatListening(false);
    }

	public bool GetVoiceChatEnabled()
	{
		return voiceChatEnabled;
	}
    
    /// <summary>
    /// Does nothing if the panel has no voice chat parent. When all three voice chat conditions
    /// hold, the Off icon is shown; otherwise both icons are hidden and blinking stops. Both waves
    /// are hidden in either case.
    /// </summary>
    public void SetVoiceChatEnabled(bool state)
	{
		if (voiceChatParent == null)
			return;

		voiceChatEnabled = state;

        bool iconsShown = voiceChatEnabled && GameEngine.Instance.VoiceChatEnabled && containsValidPlayer;

		voiceChatWave1.SetActive(false);
		voiceChatWave2.SetActive(false);
		
		if(iconsShown)
		{
            voiceChatParent.SetActive(true);
            voiceChatOn.SetActive(false);
			voiceChatOff.SetActive(true);
		}
		else
		{
			voiceChatOn.SetActive(false);
			voiceChatOff.SetActive(false);
			SetVoiceChatActive(false);
            SetVoiceChatIndicator(false);
		}
	}

    public void SetVoiceChatIndicator(bool state)
    {
        if (voiceChatIndicator == null)
            return;

        bool shown = state && voiceChatEnabled && GameEngine.Instance.VoiceChatEnabled && containsValidPlayer;
        voiceChatIndicator.SetActive(shown);
    }

	/// <summary>
	/// There are three outcomes: speaking with chat usable shows On and hides Off, usable but
	/// silent shows Off, and unusable hides both.
	/// </summary>
	public void SetVoiceChatListening(bool state)
	{
		bool chatUsable = voiceChatEnabled && GameEngine.Instance.VoiceChatEnabled && containsValidPlayer;
		bool speaking = state && chatUsable;
        
		if (speaking)
		{
			voiceChatOn.SetActive(state);
			voiceChatOff.SetActive(!state);
		}
		else if (chatUsable)
		{
			voiceChatOn.SetActive(false);
			voiceChatOff.SetActive(true);
		}
		else
		{
			voiceChatOn.SetActive(false);
			voiceChatOff.SetActive(false);
		}
	}

    /// <summary>
    /// Clearing the flag lets the next activation start the blink coroutine again.
    /// </summary>
    private void OnDisable()
    {
        StopCoroutine("BlinkVoiceChatWaves");
        isBlinkingChatWaves = false;
    }

    /// <summary>
    /// Ignored when the state is unchanged. Switching on is refused while either voice chat flag is
    /// off or the GameObject is inactive, since a coroutine can't start on an inactive object. The
    /// coroutine is started and stopped by its string name, so StopCoroutine can find it.
    /// </summary>
    public void SetVoiceChatActive(bool state)
	{		
		if (state == voiceChatActive)
			return;
		
		if (voiceChatParent == null)
			return;

        if (!voiceChatEnabled || !GameEngine.Instance.VoiceChatEnabled)
        {
            if (state)
                return;
        }

        if(!gameObject.activeSelf && state == true)
            return;

		voiceChatActive = state;

		if (voiceChatActive)
        {
            if (!isBlinkingChatWaves)
            {
                isBlinkingChatWaves = true;
                StopCoroutine("BlinkVoiceChatWaves");
                StartCoroutine("BlinkVoiceChatWaves");
            }
		}
		else
        {
			voiceChatWave1.SetActive(false);
			voiceChatWave2.SetActive(false);

			StopCoroutine("BlinkVoiceChatWaves");
            isBlinkingChatWaves = false;
		}
	}

	/// <summary>
	/// Loops until stopped, in a two-second cycle of 0.5 s steps: wave 1 on, wave 2 on, wave 2 off,
	/// wave 1 off.
	/// </summary>
	public IEnumerator BlinkVoiceChatWaves()
    {
		voiceChatWave2.SetActive(false);

		while(true)
        {
			voiceChatWave1.SetActive(true);
			yield return new WaitForSeconds(0.5f);
			
			voiceChatWave2.SetActive(true);
			yield return new WaitForSeconds(0.5f);
			
			voiceChatWave2.SetActive(false);
			yield return new WaitForSeconds(0.5f);
			
			voiceChatWave1.SetActive(false);
			yield return new WaitForSeconds(0.5f);
		}
	}
    
    /// <summary>
    /// With four players, the top offset drops by two-thirds of a unit for each unit of offset
    /// beyond 2.5: offset 4 gives -11.85 - 1.5 * 0.6666 ≈ -12.85. Otherwise -9.35 is used. The
    /// screen placement is refreshed afterwards.
    /// </summary>
    public void UpdatePosition(bool isMultiFour, float offset)
    {
        if (isMultiFour == true)
            GameEngine.Instance.ReposTransitions(avatarPanel, UIPanelManager.SHOW_MODE.TOP, -11.85f - (offset - 2.5f) * 0.6666f, false);
        else
            GameEngine.Instance.ReposTransitions(avatarPanel, UIPanelManager.SHOW_MODE.TOP, -9.35f, false);

        screenPlacement.UpdateCamera();
    }

    /// <summary>
    /// A null texture falls back to avatarDefaultTex. A given texture is switched to point
    /// filtering, which changes that texture object itself.
    /// </summary>
    public void SetAvatarTexture(Texture2D tex)
    {
        if (tex != null)
        {
            tex.filterMode = FilterMode.Point;
            for (int i = 0; i < avatarRenderer.Length; i++)
                avatarRenderer[i].material.mainTexture = tex;
        }
        else
        {
            for (int i = 0; i < avatarRenderer.Length; i++)
                avatarRenderer[i].material.mainTexture = avatarDefaultTex;
        }
    }

    public void RefreshAvatarFrame(bool isLobbyOwner)
    {
        for (int i = 0; i < avatarRamka.Length; i++)
        {
            avatarRamka[i].material.color = isLobbyOwner ? lobbyOwnerColor : lobbyMemberColor;
        }
    }

    public void ResetFrame()
    {
        RefreshAvatarFrame(false);
    }

	/// <summary>
	/// Reads the first renderer only; SetAvatarTexture and ResetAvatar give every renderer the same
	/// texture.
	/// </summary>
	public Texture GetPlayerAvatarTexture()
	{
		return avatarRenderer[0].material.mainTexture;
	}

	public void ResetAvatar()
	{
        for (int i = 0; i < avatarRenderer.Length; i++)
            avatarRenderer[i].material.mainTexture = avatarDefaultTex;
	}
	
	/// <summary>
	/// Ranks of 0 or below show ---, while RefreshSkill still prints a skill of 0. Both lay the
	/// labels out again because the text width changed.
	/// </summary>
	public void RefreshRank(int rank)
	{
		if (rank > 0)
			avatarRank.Text = rank.ToString();
		else
			avatarRank.Text = "---";

        UpdateSkillTextPosition();
	}
	
	public void RefreshSkill(int skill)
	{
		if (skill >= 0)
			avatarSkill.Text = skill.ToString();
		else
			avatarSkill.Text = "---";

        UpdateSkillTextPosition();
	}
	
	public void ResetSkill()
	{
		avatarSkill.Text = "---";
        
        UpdateSkillTextPosition();
	}
	
	public void ResetRank()
	{
		avatarRank.Text = "---";

        UpdateSkillTextPosition();
	}

    /// <summary>
    /// Names of 16 or more characters keep their first 16 and gain "...", so a 20-character name
    /// becomes 16 characters plus "...". For the local player, the colour comes from the local
    /// Steam user's ID, not the steamID argument. The closing SetVoiceChatEnabled reapplies the
    /// icons now that containsValidPlayer is true.
    /// </summary>
    public void RefreshName(string fullName, ulong steamID)
	{
		containsValidPlayer = true;
        
        string shortenedName = fullName;
        if (fullName.Length >= 16) //limit name to 16 characters
        {
            shortenedName = fullName.Substring(0, 16);
            shortenedName = string.Format("{0}...", shortenedName);
        }

        //mark special users with a special color
        if (!isLocalPlayer)
        {
            avatarName.color = yellowNicks.Contains(steamID) ? Color.yellow : Color.white;
        }
        else
        {
            ulong steamIDLocal = Steamworks.SteamUser.GetSteamID().m_SteamID;
            avatarName.color = yellowNicks.Contains(steamIDLocal) ? Color.yellow : Color.white;
        }

        avatarName.text = shortenedName;
        
        UpdateSkillTextPosition();

        SetVoiceChatEnabled(voiceChatEnabled);
	}

    public void ResetName()
    {	
		avatarName.color = Color.white;
		avatarName.text = "Empty";		
		containsValidPlayer = false;

		UpdateSkillTextPosition();
    }

    public void HideReadyText()
    {
        avatarReadyText.gameObject.SetActive(false);

        HideTimerText();
    }

    public void ShowReadyText()
    {
		avatarReadyText.gameObject.SetActive(true);
    }

    /// <summary>
    /// Ready hides the timer; Not ready leaves the timer as it was.
    /// </summary>
    public void SetReadyText(bool isReady)
    {
        if (isReady)
        {
			avatarReadyText.color = GameEngine.Instance.doneConditionColor;
			avatarReadyText.Text = "Ready";

            HideTimerText();
		} 
		else
        {
			avatarReadyText.color = GameEngine.Instance.undoneConditionColor;
			avatarReadyText.Text = "Not ready";
		}
    }

    /// <summary>
    /// Renderer bounds are in world units, so each width is multiplied by 1/worldScale to get local
    /// units; the 0.01 floor avoids dividing by zero. Right-side panels place the skill group just
    /// right of the rank text and the voice icon right of the name, unmirrored.
    /// </summary>
    public void UpdateSkillTextPosition()
    {
		if (isLeft == false)
        {
			float worldScale = Mathf.Max(avatarRank.transform.lossyScale.x, 0.01f);
			float scale = 1f / worldScale;

			Bounds b = avatarRank.GetComponent<Renderer>().bounds;
			Transform skillParent = avatarSkill.transform.parent;
			Vector3 pos = skillParent.transform.localPosition;
			pos.x = -0.14f + b.size.x * scale + 0.8f * worldScale;
			skillParent.transform.localPosition = pos;

            b = avatarName.GetComponent<Renderer>().bounds;
            pos = voiceChatParent.transform.position;
            pos.x = b.max.x + 1 * worldScale;
            voiceChatParent.transform.position = pos;

            Vector3 iconScale = voiceChatParent.transform.localScale;
            iconScale.x = 1;
            voiceChatParent.transform.localScale = iconScale;
        }
		else
        {
			// Left-side panels stack leftwards from the rank text: rank icon, then skill text,
			// then skill icon. Each is placed past the previous one's width plus a gap, and the
			// voice icon goes left of the name, mirrored by a negative x scale.
			float worldScale = Mathf.Max(avatarRank.transform.lossyScale.x, 0.01f);
			float scale = 1f / worldScale;

			float posX = avatarRank.transform.localPosition.x;

			Bounds b = avatarRank.GetComponent<Renderer>().bounds;			
			posX -= b.size.x * scale;
            posX -= 0.4f * worldScale;

			Vector3 pos = playerRank.transform.localPosition;
			pos.x = posX;
			playerRank.transform.localPosition = pos;

			b = playerRank.GetComponent<Renderer>().bounds;
			posX -= b.size.x * scale;
            posX -= 0.4f * worldScale;
            posX -= 0.2f * worldScale;

			pos = avatarSkill.transform.localPosition;
			pos.x = posX;
			avatarSkill.transform.localPosition = pos;

			b = avatarSkill.GetComponent<Renderer>().bounds;
			posX -= b.size.x * scale;
            posX -= 0.4f * worldScale;

			pos = playerSkill.transform.localPosition;
			pos.x = posX;
			playerSkill.transform.localPosition = pos;

            b = avatarName.GetComponent<Renderer>().bounds;
            pos = voiceChatParent.transform.position;
            pos.x = b.min.x - 1 * worldScale;
            voiceChatParent.transform.position = pos;

            Vector3 iconScale = voiceChatParent.transform.localScale;
            iconScale.x = -1;
            voiceChatParent.transform.localScale = iconScale;
		}
    }

	public void ShowTimerText()
	{
        playerTimer.gameObject.SetActive(true);
	}

	public void HideTimerText()
	{
        playerTimer.gameObject.SetActive(false);
	}

	/// <summary>
	/// Shows whole seconds and hundredths, each padded to two digits: 7.456 gives 07:45. A hidden
	/// timer, or a value of zero or less, leaves the text unchanged.
	/// </summary>
	public void UpdateTimer(float value)
	{
		if (!playerTimer.gameObject.activeSelf || value <= 0f)
			return;
		
		int intPart = Mathf.FloorToInt(value);
		int fractionalPart = Mathf.FloorToInt((value - intPart) * 100f);
		
		string strIntPart;
		if (intPart < 10)
			strIntPart = "0" + intPart;
		else
			strIntPart = intPart.ToString();
		
		string strFractionalPart;
		if (fractionalPart < 10)
			strFractionalPart = "0" + fractionalPart;
		else
			strFractionalPart = fractionalPart.ToString();
		
		playerTimer.Text = strIntPart + ":" + strFractionalPart;
	}
}
