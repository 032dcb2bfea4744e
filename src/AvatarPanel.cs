/*
 * Shows the local Steam user's name, avatar, skill and rank, and keeps GameEngine's LastSkill and
 * LastRank in step with the skill leaderboard. Start waits one frame, then fills in the name, the
 * avatar and the cached engine values. It then polls until Platform reports that the leaderboards
 * were found, and only after that registers the upload callback and downloads the user's entry. An
 * upload result updates skill and rank, may unlock a climber, saves the profile when the rank
 * improves and raises onRankUpdated. A download result only refreshes the two values.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Steamworks;


public class AvatarPanel : MonoBehaviour {
	public UIPanel panel;
	public SpriteText skillValue;
	public SpriteText rankValue;
	public TextMesh nameValue;
	public Renderer avatarRenderer;

	public int skill;
	public int rank;

    /// <summary>
    /// Raised after a successful upload that changes the score, or after the first upload when no
    /// rank is known yet, with the new rank and the comparison sign.
    /// </summary>
    public event OnRankUpdated onRankUpdated;

	void Start()
	{
		skill = 0;
		rank = 0;
		StartCoroutine(WaitForSteamworksInit());
	}
	
	IEnumerator WaitForSteamworksInit()
	{
		yield return new WaitForEndOfFrame();
		
		RefreshPlayerName();
		RefreshPlayerTexture();

        UpdateSkill(GameEngine.Instance.UpdatePlayerSkill(false), 0);
		UpdateRank(GameEngine.Instance.LastRank, 0);

		// Registration and the download wait here, checking again every 0.1 seconds.
		while (!Platform.Current.LeaderboardsFound)
		{
			yield return new WaitForSeconds(0.1f);
		}
		
		Platform.Current.SetLeaderboardUploadedCallback(OnLeaderboardUploaded);
		RefreshPanel();
	}

    private void OnLeaderboardUploaded(LeaderboardID leaderboardID, LeaderboardScoreUploaded_t leaderboard)
    {
        if (leaderboardID == LeaderboardID.leaderboards_skill && leaderboard.m_bSuccess != 0)
        {
            // Update new score and rank
            if (GameEngine.Instance.LastRank < 0 || (GameEngine.Instance.LastRank >= 0 && leaderboard.m_bScoreChanged != 0))
            {
                // This is the sign of the previous global rank minus the new one: 1 for a better
                // (lower) rank, 0 or -1. A positive value also saves the profile.
                int newSkillGreater = leaderboard.m_nGlobalRankPrevious.CompareTo(leaderboard.m_nGlobalRankNew);
                UpdateSkill(leaderboard.m_nScore, newSkillGreater);

                // A new global rank of 0 keeps the previous LastRank. For example, a previous rank
                // of 120 and a new rank of 0 give 120.
                int newRank = leaderboard.m_nGlobalRankNew == 0 ? GameEngine.Instance.LastRank : leaderboard.m_nGlobalRankNew;
                // Climber unlocks are checked only when the rank actually changes to a positive
                // value.
                if (newRank != GameEngine.Instance.LastRank && newRank > 0)
                {
                    GameEngine.Instance.CheckClimberUnlock(newRank);
                }

                UpdateRank(newRank, newSkillGreater);

                if (GameEngine.Instance.mode == GameMode.NetworkMultiplayer)
                    GameEngine.Instance.multiplayerScene.UpdatePlayerRankAndSkill();

                if (newSkillGreater > 0)
                {
                    MyProfilePrefs.Save();
                }
                if (onRankUpdated != null)
                    onRankUpdated(newRank, newSkillGreater);
            }
        }
    }

    public void RefreshPanel()
    {
        if (Platform.Current.AllowDebug)
            Debug.Log("REFRESH PANELS");

        // Both range arguments are 0. The handler uses only the entry whose Steam ID matches the
        // local user.
        Platform.Current.DownloadLeaderboardEntries(LeaderboardID.leaderboards_skill, 0, 0, OnLeaderboardDownloaded);
    }

	protected void OnLeaderboardDownloaded(List<LeaderboardEntry_t> entries)
	{
		if (Platform.Current.AllowDebug)
			Debug.Log("GOT ENTRIES "+entries.Count+" steamID "+SteamUser.GetSteamID().m_SteamID);
		foreach (LeaderboardEntry_t entry in entries)
		{
			if (Platform.Current.AllowDebug)
				Debug.Log(string.Format("L {0}, steamID {1}", entry.m_nGlobalRank, entry.m_steamIDUser.m_SteamID));
			if (entry.m_steamIDUser.m_SteamID == SteamUser.GetSteamID().m_SteamID)
			{
				UpdateRank(entry.m_nGlobalRank, 0);
				UpdateSkill(entry.m_nScore, 0);
			}
		}
	}

    public void UpdateSkill(int skill, int greather)
    {
        this.skill = skill;
        GameEngine.Instance.LastSkill = skill;
        // Shows dashes only when the skill is negative and the stored rank is not positive.
        // Callers run UpdateSkill before UpdateRank, so the rank checked here is still the
        // previous one.
        skillValue.Text = (skill < 0 && rank <= 0) ? "---" : skill.ToString();

        UpdateSkillTextPosition();
    }

    public void UpdateRank(int rank, int greather)
    {
        this.rank = rank;
        GameEngine.Instance.LastRank = rank;
        // Rank 0 or below, including the LastRank of 0 set in Start, is shown as dashes.
        rankValue.Text = rank > 0 ? rank.ToString() : "---";

        UpdateSkillTextPosition();
    }

    private void UpdateSkillTextPosition()
    {
        var bounds = rankValue.GetComponent<Renderer>().bounds;
        var parent = skillValue.transform.parent;

        Vector3 pos = parent.transform.localPosition;
        // Places the skill group to the right of the rank text, based on its rendered width. For
        // example, a width of 0.5 gives x = -0.14 + 0.5 + 0.4 = 0.76.
        pos.x = -0.14f + bounds.size.x + 0.4f;
        parent.transform.localPosition = pos;
    }
	
	public void RefreshPlayerName()
	{
		string str = SteamFriends.GetPersonaName();
		// Names of 16 or more characters are cut to 16 and get "..." appended, so a name of
		// exactly 16 characters also gains the dots.
		if (str.Length >= 16)
		{
			str = str.Substring(0, 16);
			str = string.Format("{0}...", str);
		}
		nameValue.text = str;
	}

    public void RefreshPlayerTexture()
    {
        var texture = GetAvatar(SteamUser.GetSteamID());
        if (texture != null)
        {
            avatarRenderer.material.mainTexture = texture;
        }
    }

    public Texture2D GetAvatar(CSteamID steamID)
    {
        try
        {
            int imageWidth = 64;

            // A handle of 0 or less leaves ret false, so the method returns null without reading
            // any pixels.
            int MyImage = SteamFriends.GetMediumFriendAvatar(steamID);

            bool ret = false;        // Возвращаемое значение.
            Texture2D MyTexture = new Texture2D(imageWidth, imageWidth, TextureFormat.RGBA32, false);
            byte[] Image = new byte[0]; // Буфер для хранения изображения

            // Узнаем, доступно ли в данный момент это изображение.
            if (MyImage > 0)
            {
                // 64 × 64 pixels at four bytes each (RGBA32) is 16384 bytes, which matches the
                // texture's raw size.
                int SIZE = 4 * imageWidth * imageWidth;
                Image = new byte[SIZE];
                // Если да, то получаем его.
                ret = SteamUtils.GetImageRGBA(MyImage, Image, SIZE);
            }

            if (ret)
            {
                MyTexture.LoadRawTextureData(Image);
                MyTexture.Apply();
                return MyTexture;
            }
            else
            {
                return null;
            }
        }
        catch (System.Exception e)
        {
            // After the exception is logged, execution falls through to the final return null.
            Debug.Log(e.Message);
        }
    
        return null;
    }
}
