/*
 * Runs the multiplayer scene: it prepares the environment for network, local or single-player
 * play, passes lumberjack and energy updates on to GameEngine and the active stripe manager, and
 * keeps avatar panels, ready texts, timers and the Play Now button in line with
 * MultiplayerManager. Setup is staged: PrepareScene stops old coroutines and initializes the
 * environment, two coroutines then show the black panel and build timber objects, and
 * OnEnvironmentInitialized dismisses it. OnMultiplayerRoundEnd gathers points and wins for eight
 * slots, decides whether the match ended, and updates streaks, counters and stats before showing
 * the end panel.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;

public class MultiplayerScene : MonoBehaviour {
    /// <summary>
    /// Drives the Play Now button's control state. Both Disabled and Hidden disable the button.
    /// Whether it is visible at all is set separately by UpdatePlayNowState through SetActive.
    /// </summary>
    public enum PlayNowState
    {
        Normal,
        Disabled,
        Hidden
    }

    /// <summary>
    /// MyProfilePrefs keys for match and streak counters. The Current keys hold the running streak
    /// and the Best keys hold the highest value reached.
    /// </summary>
    public const string PrefsKey_TotalMatches = "timber_totalmatcherMP";
    public const string PrefsKey_CurrentRundWinsInRow = "timber_crwirMP";
    public const string PrefsKey_BestRundWinsInRow = "timber_brwirMP";
    public const string PrefsKey_CurrentMatchWinsInRow = "timber_cmwirMP";
    public const string PrefsKey_BestMatchWinsInRow = "timber_bmwirMP";
    /// <summary>
    /// A second total-match counter, kept apart from PrefsKey_TotalMatches. It is incremented
    /// alongside it at match end and can be overwritten through Set_TotalMatches_SKILL.
    /// </summary>
    public const string PrefsKey_TotalMatches_Skill = "s_timber_totalmatcherMP";

    public MultiplayerManager multiManager;
    public SpriteText statusDots;
    public SpriteText statusMsg;
    public MultiAvatarPanel[] avatarPanel;
    public UIButton playNowButton;

    Tree[] trees = null;
    public OpponentPanel[] opponentPanel;
    private bool isInitialized;
    /// <summary>
    /// Channel value that the sampled avatar pixel is compared against in RefreshPlayerAvatar. It
    /// is set in Awake.
    /// </summary>
    private float grayColor;

    /// <summary>
    /// Picks the stripe manager for the current layout. Four-player layouts use the eight-player
    /// manager only in network multiplayer with TimbermillGameMode.EightPlayers, and the
    /// four-player one otherwise. Every other case uses the two-player manager.
    /// </summary>
    public StripeManagerMulti StripeManager {
        get
        {
            if (GameEngine.Instance.IsMultiForFour)
            {
                if (GameEngine.Instance.mode == GameMode.NetworkMultiplayer && GameEngine.TimbermillMode == TimbermillGameMode.EightPlayers)
                {
                    return GameEngine.Instance.stripeManagerMultiEight;
                }
                return GameEngine.Instance.stripeManagerMultiFour;
            }
            else
            {
                return GameEngine.Instance.stripeManagerMulti;
            }
        }
    }

    public float GetServerEnergy {
        get
        {
            return StripeManager.GetServerEnergy;
        }
    }

    /// <summary>
    /// Player ids here start at 1, so id 1 reads element 0 of opponentPanel.
    /// </summary>
    public OpponentPanel OpponentPanel(int playerId)
    {
        return opponentPanel[playerId-1];
    }

    /// <summary>
    /// Initializes the stripe manager for single player with no multiplayer manager. This lets
    /// StripeManager calls work before PrepareScene supplies multiManager.
    /// </summary>
    void Awake() {
        grayColor = 0.133333337f;
        StripeManager.Initialize(GameMode.SinglePlayer, null);
        // An empty message dismisses the gray panel and hides statusMsg, so the scene starts with
        // no status shown.
        ChangeStatusMsg(string.Empty, true);
        // prevState already starts as Hidden, so this call returns early and leaves the button
        // untouched.
        SetPlayNowState(PlayNowState.Hidden);

        if(statusDots != null)
        {
            statusDots.Text = string.Empty;
        }
    }

    public void PreparePanels(bool isMultiForFour, float offset)
    {
        for (int i = 0; i < avatarPanel.Length; ++i)
        {
            avatarPanel[i].UpdatePosition(isMultiForFour,offset);
        }
        for (int i = 0; i < opponentPanel.Length; i++) {
            opponentPanel [i].UpdatePosition (isMultiForFour,offset);
        }
    }

	/// <summary>
	/// Entry point for (re)building the scene for a mode. The stripe manager is re-initialized with
	/// multiManager, and gravity and the right-aligned button panel are set per mode.
	/// LocalMultiplayer changes neither.
	/// </summary>
	public void PrepareScene( int envId, int seed, bool delay = false, GameMode mode = GameMode.NetworkMultiplayer)
	{
        StripeManager.Initialize(mode, multiManager);
        SetPlayNowState(PlayNowState.Hidden);

        if (mode == GameMode.NetworkMultiplayer)
        {
            // Clears the ready labels of the local panel and of the panel that player 1 maps to
            // through GetPlayerId.
            SetPlayerReadyText(0, false);
            SetPlayerReadyText(1, false);
            GameEngine.Instance.warmupPanel.Hide();
            multiManager.StopAllCoroutines();
            Physics.gravity = GameEngine.Instance.multiplayerGravity;
            GameEngine.Instance.rightAlignedButtonPanel.gameObject.SetActive(false);
        }
        else if(mode == GameMode.SinglePlayer)
        {
            Physics.gravity = GameEngine.Instance.singlePlayerGravity;
            GameEngine.Instance.rightAlignedButtonPanel.gameObject.SetActive(true);
        }

        // Stops any OnPrepareScene or DelayBlackPanel still pending from an earlier call. Without
        // this, a stale coroutine could dismiss panels or rebuild timber objects after the new
        // setup.
        StopAllCoroutines();
        // The environment must be initialized before the coroutines start, because OnPrepareScene
        // builds timber objects from it.
        GameEngine.Instance.InitEnvironmentAndTimberVariables(envId, seed, mode);
        StartCoroutine(OnPrepareScene(delay));
        StartCoroutine(DelayBlackPanel(delay));
	}

    /// <summary>
    /// Dismisses all active panels except the environment and gray panels, then brings in the black
    /// panel. With delay it waits one second first; otherwise it waits one frame, also resets the
    /// status message, and outside network play drops the gray panel as well.
    /// </summary>
    IEnumerator DelayBlackPanel(bool delay)
    {
        List<PanelId> noPanels = new List<PanelId>();
        noPanels.Add(PanelId.EnvironmentPanel);
        noPanels.Add(PanelId.GrayPanel);
        if(delay)
        {
            yield return new WaitForSeconds(1.0f);
            GameEngine.Instance.DismissActivePanels(noPanels);
        }
        else
        {
            yield return null;
            GameEngine.Instance.DismissActivePanels(noPanels);
            // A single space is not empty, so ChangeStatusMsg keeps the gray panel in and shows a
            // blank centered message.
            ChangeStatusMsg(" ", true);

            if (GameEngine.Instance.mode != GameMode.NetworkMultiplayer)
            {
                GameEngine.Instance.DismissPanel(PanelId.GrayPanel);
            }
        }
        GameEngine.Instance.BringInPanel(PanelId.BlackPanel);
    }

    /// <summary>
    /// Lighter rebuild that skips the coroutine stop, gravity, ready texts and panel dismissal done
    /// by PrepareScene. It brings in the black panel at once instead of through DelayBlackPanel.
    /// </summary>
    public void PrepareSceneAgain(int envId, int seed, GameMode mode = GameMode.NetworkMultiplayer)
    {
        StripeManager.Initialize(mode, multiManager);
        GameEngine.Instance.InitEnvironmentAndTimberVariables(envId, seed, mode);
        GameEngine.Instance.BringInPanel(PanelId.BlackPanel);
        StartCoroutine(OnPrepareScene(false));
    }

    /// <summary>
    /// Waits 1.3 s with delay or 0.3 s without, then one more frame. Both waits are longer than
    /// DelayBlackPanel's (1 s or one frame), so the black panel is already in when timber objects
    /// are built.
    /// </summary>
    IEnumerator OnPrepareScene(bool delay)
    {
        if (delay)
        {
            yield return new WaitForSeconds(1.30f);
        }
        else
        {
            yield return new WaitForSeconds(0.30f);
        }
        yield return null;

        // In single player, returning from a single-player multiplayer session resets the
        // environment panel, while a fresh entry sets it. Every other mode always resets it.
        if (GameEngine.Instance.mode == GameMode.SinglePlayer)
        {
            if (GameEngine.Instance.wasSinglelMultiplayer)
            {
                GameEngine.Instance.ResetEnvironmentPanel();
            }
            else
            {
                GameEngine.Instance.SetEnvironmentPanel();
            }
        }
        else
        {
            GameEngine.Instance.ResetEnvironmentPanel();
        }
        GameEngine.Instance.InitializeEnvironmentTimberObjects();
        // nie pozwalaj na obsluge w tym momencie
        if (GameEngine.Instance.mode == GameMode.NetworkMultiplayer)
        {
            SetInputAllowed(PlayerId.One, false);
        }
    }

    /// <summary>
    /// Runs once the environment is ready: it removes the black panel and opens what the mode
    /// needs. In network play that means avatar panels and the gray panel; in local multiplayer it
    /// starts the next round. In single player it chooses the menu by the return flags, clearing
    /// each flag it acts on so the next entry takes the default path.
    /// </summary>
    public void OnEnvironmentInitialized()
    {
        GameEngine.Instance.DismissPanel(PanelId.BlackPanel);
        if (GameEngine.Instance.mode == GameMode.NetworkMultiplayer)
        {
            GameEngine.Instance.BringInAvatarPanels();
            GameEngine.Instance.SetGrayPanel();
        }
        else if (GameEngine.Instance.mode == GameMode.LocalMultiplayer)
        {
            GameEngine.Instance.OnNextLocalMultiplayerRound();
        }
        else if (GameEngine.Instance.mode == GameMode.SinglePlayer)
        {
            if (GameEngine.Instance.wasLocalMultiplayer)
            {
                GameEngine.Instance.wasLocalMultiplayer = false;
                GameEngine.Instance.BringInPanel(PanelId.MultiplayerPanel);
                GameEngine.Instance.BringInPanel(PanelId.TitlePanel);
            }
            else if (GameEngine.Instance.wasSinglelMultiplayer)
            {
                GameEngine.Instance.wasSinglelMultiplayer = false;
                GameEngine.Instance.multiForFourFromSingle = false;
                GameEngine.Instance.BringInPanel(PanelId.TitlePanel);
                GameEngine.Instance.ShowSinglePlayerMenu();
            }
            else
            {
                GameEngine.Instance.ShowAvatarPanel();
                GameEngine.Instance.BringInPanel(PanelId.MultiplayerPanel);
                GameEngine.Instance.BringInPanel(PanelId.TitlePanel);
            }
        }
    }

    public void OnEnvironmentInitializedAgain()
    {
        GameEngine.Instance.DismissPanel(PanelId.BlackPanel);
    }

    /// <summary>
    /// Initializes lumber id 0 for the player, not enabled and not in front, then grays its
    /// texture. The init has to come first so that there is a timber object to recolor.
    /// </summary>
    public void SetUpGrayLumberJack(int playerId)
    {
        //init
        GameEngine.Instance.initCurrentTimber(0, false, playerId, false);
        //set gray
        GameEngine.Instance.SetGrayTimberTexture(playerId);
    }

    public void UpdateLumberJack(int playerId, PlayerUpdateMessage msg)
    {
        GameEngine.Instance.updateLumberJack(playerId, msg);
    }

    public void UpdateLumberJackDied(int playerId, PlayerDiedMessage msg)
    {
        GameEngine.Instance.updateLumberJackDied(playerId, msg);
    }

    public void SetUpLumberJack(int lumberId, int playerId, bool isEnabled = false, bool setInFront = false)
    {
        GameEngine.Instance.initCurrentTimber(lumberId, isEnabled, playerId, setInFront);
    }

	public void HideLumberjack(int playerId)
	{
		GameEngine.Instance.environment.hideTimber (playerId);
	}

    /// <summary>
    /// The player's lumberjack may not exist yet, so each of these helpers checks it first.
    /// IsLumberjackAlive reports false when it is missing.
    /// </summary>
    public void SetLumberjackCollider(int playerId, bool state)
    {
        if (GetTreeManager(playerId).lumberJack != null)
        {
            GetTreeManager(playerId).lumberJack.setColliderActive(state);
        }
    }
	public void LumberjackDied(int playerId,TimbermanDeadType deadType)
	{
        if (GetTreeManager(playerId).lumberJack != null)
        {
            GetTreeManager(playerId).lumberJack.handleDie(deadType);
        }
	}

    public bool IsLumberjackAlive(int playerId)
    {
        if (GetTreeManager(playerId).lumberJack != null)
        {
            return GetTreeManager(playerId).lumberJack.isAlive();
        }
        return false;
    }

	public TreeManager GetTreeManager(int playerId)
	{
		return GameEngine.Instance.environment.getTreeManager (playerId);
	}

	public void SetInputAllowed(PlayerId playerId, bool state)
	{
		GameEngine.Instance.environment.setInptAllowed (playerId, state);
	}

	public void UpdateEnergyStripes(float energy)
	{
		StripeManager.UpdateStripEnergy (energy);
	}

	/// <summary>
	/// The cut reaches the stripe manager only while that player's lumberjack is alive. A missing
	/// lumberjack counts as not alive.
	/// </summary>
	public void HandleTreeCuted(PlayerId playerId, bool imServer)
	{
		if(IsLumberjackAlive((int)playerId))
		{
			StripeManager.HandleTreeCut (playerId, imServer);
		}
	}

    /// <summary>
    /// onCenter picks the layout: width 20 at (0, 4, -1), or width 10 at (6.5, 3, -1). A null or
    /// empty msg dismisses the gray panel and hides the text. Any other text, even a single space,
    /// brings in the gray panel and shows the text.
    /// </summary>
    public void ChangeStatusMsg(string msg, bool onCenter = false)
    {
        if (statusMsg != null)
        {
            if (onCenter)
            {
                statusMsg.maxWidth = 20f;
                statusMsg.transform.localPosition = new Vector3(0f, 4f, -1f);
            }
            else
            {
                statusMsg.maxWidth = 10f;
                Vector3 pos = new Vector3(6.5f, 3, -1);
                statusMsg.transform.localPosition = pos;
            }
        }

        if (string.IsNullOrEmpty(msg))
        {
            GameEngine.Instance.DismissPanel(PanelId.GrayPanel);
            if (statusMsg != null)
            {
                statusMsg.Text = string.Empty;
                statusMsg.gameObject.SetActive(false);
            }
        }
        else
        {
            GameEngine.Instance.BringInPanel(PanelId.GrayPanel);
            if (statusMsg != null)
            {
                statusMsg.Text = msg;
                statusMsg.gameObject.SetActive(true);
            }
        }
        
    }

    public static int TotalMatches
    {
        get
        {
            return MyProfilePrefs.GetInt(PrefsKey_TotalMatches, 0);
        }
    }

    public static void Set_TotalMatches_SKILL(int value)
    {
        MyProfilePrefs.SetInt(PrefsKey_TotalMatches_Skill, value);
    }

    public static int TotalMatches_SKILL
    {
        get
        {
            return MyProfilePrefs.GetInt(PrefsKey_TotalMatches_Skill, 0);
        }
    }
        
    public static int BestRoundsWinsInRow
    {
        get
        {
            return MyProfilePrefs.GetInt(PrefsKey_BestRundWinsInRow, 0);
        }
    }

    public static int BestMatchesWinsInRow
    {
        get
        {
            return MyProfilePrefs.GetInt(PrefsKey_BestMatchWinsInRow, 0);
        }
    }

    /// <summary>
    /// Increments the current match streak and raises the best streak only when it is exceeded.
    /// Example: current 2, best 3 gives current 3 and best stays 3; the next win gives 4, and best
    /// becomes 4. Values are written to MyProfilePrefs, and saving happens in
    /// OnMultiplayerRoundEnd.
    /// </summary>
    public void IncreaseMatchWinCountInRow()
    {
        int current = MyProfilePrefs.GetInt(PrefsKey_CurrentMatchWinsInRow, 0) + 1;
        MyProfilePrefs.SetInt(PrefsKey_CurrentMatchWinsInRow, current);
        int best = MyProfilePrefs.GetInt(PrefsKey_BestMatchWinsInRow, 0);
        if(current > best)
        {
            MyProfilePrefs.SetInt(PrefsKey_BestMatchWinsInRow, current);
        }
    }

    public static void ClearMatchWinCountInRow()
    {
        MyProfilePrefs.SetInt(PrefsKey_CurrentMatchWinsInRow, 0);
    }

    /// <summary>
    /// Same streak logic as the match counter, applied to round wins.
    /// </summary>
    public void IncreaseRoundWinCountInRow()
    {
        int current = MyProfilePrefs.GetInt(PrefsKey_CurrentRundWinsInRow, 0) + 1;
        MyProfilePrefs.SetInt(PrefsKey_CurrentRundWinsInRow, current);
        int best = MyProfilePrefs.GetInt(PrefsKey_BestRundWinsInRow, 0);
        if (current > best)
        {
            MyProfilePrefs.SetInt(PrefsKey_BestRundWinsInRow, current);
        }
    }


    public static void ClearRoundWinCountInRow()
    {
        MyProfilePrefs.SetInt(PrefsKey_CurrentRundWinsInRow, 0);
    }

    /// <summary>
    /// Handles the end of one round. Slot 0 is the local player: its points feed the personal
    /// scores, and winPlayerId 0 means the local player won the round. All three arrays cover eight
    /// slots, whether or not a lobby member sits in each one.
    /// </summary>
    public void OnMultiplayerRoundEnd(int winPlayerId)
    {
        GameEngine.Instance.BringInPanel(PanelId.GrayPanel);
        int[] bestPointsSave = new int[8] { 0, 0, 0, 0, 0, 0, 0, 0 };
        int[] playerPoints = new int[8] { 0, 0, 0, 0, 0, 0, 0, 0 };
        int[] playerWins = new int[8] { 0, 0, 0, 0, 0, 0, 0, 0 };
        for (int i = 0; i < 8; ++i)
        {
            var lobbyMember = multiManager.GetLobbyMemberById(i);
            if (lobbyMember != null)
            {
				// Starts from the member's stored best score. It is raised below if this round's
				// points are higher, e.g. stored 30 and 42 this round gives 42. Empty slots start
				// at 0.
				bestPointsSave[i] = lobbyMember.bestScore;
			}
			playerPoints[i] = GameEngine.Instance.GetPlayerPoints(i);
            playerWins[i] = multiManager.GetPlayerWins(i);
            if (playerPoints[i] > bestPointsSave[i])
            {
				bestPointsSave[i] = playerPoints[i];
            }
        }
        GameEngine.Instance.UpdateScorePerTimber (playerPoints[0]);
        bool isGameEnd = false;

        // The match ends when some player has at least 3 wins and no other slot has the same
        // count. Example: wins {3,2,0,…} ends it; {3,3,0,…} does not, because both 3s are tied.
        // Slots with 0 wins never qualify, even though they tie each other.
        for (int i = 0; i < playerWins.Length; i++)
        {
            if (playerWins[i] >= 3)
            {
                bool isTied = false;

                for (int j = 0; j < playerWins.Length; j++)
                {
                    if (j != i && playerWins[i] == playerWins[j])
                    {
                        isTied = true;
                        break;
                    }
                }
                if (isTied == false)
                {
                    isGameEnd = true;
                    break;
                }

            }
        }

		if (Platform.Current.AllowDebug) {
			Debug.LogFormat ("GameOver {0}", isGameEnd);
		}
        if(isGameEnd)
        {
            // Counted when the local win count equals the highest count in the array.
            if(playerWins[0] == Mathf.Max(playerWins))
            {
                multiManager.IncreaseWins();
            }
            // The match win streak and the win totals depend on who won this final round, not on
            // the match standings.
            if(winPlayerId == 0)
            {
                IncreaseMatchWinCountInRow();
                //FIRST MILESTONE
                if(playerPoints[0] < 44)
                {
                    GameEngine.Instance.SetCurrentTimbermanTotalBelow44();
                }
                GameEngine.Instance.TotalMultiWins = GameEngine.Instance.TotalMultiWins + 1;
                Platform.Current.SetStatsInt(StatisticID.opponents_defeated, GameEngine.Instance.TotalMultiWins);
            }
            else
            {
                ClearMatchWinCountInRow();
            }
			// Both total-match counters go up only when the match ends, not after every round.
			int totalMatches = MyProfilePrefs.GetInt (PrefsKey_TotalMatches, 0) + 1;
			MyProfilePrefs.SetInt (PrefsKey_TotalMatches, totalMatches);
            int totalMatches_SKILL = MyProfilePrefs.GetInt(PrefsKey_TotalMatches_Skill, 0) + 1;
            MyProfilePrefs.SetInt(PrefsKey_TotalMatches_Skill, totalMatches_SKILL);

            Platform.Current.SetStatsInt(StatisticID.online_matches_played, totalMatches, true);
        }

        if (winPlayerId == 0)
        {
            IncreaseRoundWinCountInRow();
            // The counter is bumped only for round wins once CurrentRound has reached 6 or more.
            if(multiManager.CurrentRound >= 6)
            {
                GameEngine.Instance.Play10GamesWith7++;
            }
            GameEngine.Instance.TotalOnlinePoints = GameEngine.Instance.TotalOnlinePoints + playerPoints[0];
            Platform.Current.SetStatsInt(StatisticID.chop_count, GameEngine.Instance.TotalPointsAll, true);
        }
        else
        {
            GameEngine.Instance.TotalOnlineRounds = GameEngine.Instance.TotalOnlineRounds + 1;
            Platform.Current.SetStatsInt(StatisticID.death_toll, GameEngine.Instance.TotalRoundsAll, true);
            ClearRoundWinCountInRow();
        }
        if (playerPoints[0] > GameEngine.Instance.BestPointsMulti)
		{
            GameEngine.Instance.SetBestMultiScore(playerPoints [0]);
            multiManager.UpdateBestScore ();
		}

        // Round length in hundredths of a second of unscaled time since the round started.
        // Example: 12.3 s gives 1230. It is sent with the leaderboard score as extra data.
        int roundDuration = Mathf.RoundToInt((Time.unscaledTime - multiManager.RoundStartTime) * 100);
        GameEngine.Instance.setScore(LeaderboardID.leaderboards_multitopscore, playerPoints[0], new int[] {roundDuration});
        multiManager.UpdateMyScores(playerPoints[0], winPlayerId == 0);
        // The match end goes to multiManager with whether the local player holds the top win
        // count. Skill is then updated before UpdatePlayerRankAndSkill refreshes the panel below.
        if (isGameEnd)
        {
            multiManager.EndOfMatch(playerWins[0] == Mathf.Max(playerWins));
            GameEngine.Instance.UpdatePlayerSkill(true);
        }

		GameEngine.Instance.endMuliplayerPanel.UpdateStats (bestPointsSave, playerPoints, playerWins, winPlayerId, isGameEnd);
        UpdatePlayerRankAndSkill();
        // A single save after all MyProfilePrefs writes above, covering streaks, totals and best
        // score.
        MyProfilePrefs.Save();

        multiManager.GameEnded();
        GameEngine.Instance.DismissPanel(PanelId.InGamePanel);
        GameEngine.Instance.BringInEndMultiplayerPanel();
    }

    /// <summary>
    /// Maps a player id to an avatar panel index. In two-player layouts id 0 stays 0 and every
    /// other id goes to 3. In four-player layouts the id is used as is. A second mapping gives the
    /// same result, so the helpers that map an id again land on the same panel.
    /// </summary>
    public int GetPlayerId(int playerId)
    {
        if (!GameEngine.Instance.IsMultiForFour)
        {
            return playerId == 0 ? 0 : 3;
        }
        else
        {
            return playerId;
        }
    }

    public void RefreshPlayerAvatarPanel(int playerId)
	{
        int playerID = GetPlayerId(playerId);
        RefreshPlayerAvatar(playerID);
        RefreshPlayerName(playerID);
        RefreshPlayerSkill(playerID);
        RefreshPlayerRank(playerID);
    }

    public void ResetPlayerAvatarPanel(int playerId)
    {
        int playerID = GetPlayerId(playerId);

        // Drops the player's entry from the list of accepted avatars, so that the next refresh
        // samples the texture again.
        ResetValidAvatar(playerId);
        ResetPlayerAvatar(playerID);
        ResetPlayerName(playerID);
        ResetSkill(playerID);
        ResetRank(playerID);
        ResetFrame(playerID);
    }

   /// <summary>
   /// Refreshes only avatars not yet accepted. It can be called repeatedly, for example while
   /// avatars are still loading.
   /// </summary>
   public void CheckAvatarsToRefresh(int playerId)
    {
        int playerID = GetPlayerId(playerId);
        if (!isValidAvatar.Contains(playerId))
        {
            RefreshPlayerAvatar(playerID);
        }
    }

    public void ResetValidAvatars()
    {
        isValidAvatar.Clear();
    }

    public void ResetValidAvatar(int playerId)
    {

        if(isValidAvatar.Contains(playerId))
        {
            isValidAvatar.Remove(playerId);
        }
    }

    /// <summary>
    /// Ids whose avatar texture passed the pixel check in RefreshPlayerAvatar. Listed ids are not
    /// sampled again, and a later null texture does not overwrite their panel.
    /// </summary>
    List<int> isValidAvatar = new List<int>();

    public void RefreshPlayerAvatar(int playerId)
    {
        var playerAvatar = multiManager.GetPlayerAvatar(playerId);
        if(!isValidAvatar.Contains(playerId) && playerAvatar != null)
        {
            // Samples one pixel at (6, 6). If any channel differs from grayColor, the avatar
            // counts as accepted. If all three match, it stays unaccepted and the next refresh
            // checks it again.
            var color = playerAvatar.GetPixel(6, 6);
            if(!Mathf.Approximately(color.r, grayColor)
                || !Mathf.Approximately(color.g, grayColor)
                || !Mathf.Approximately(color.b, grayColor))
            {
                isValidAvatar.Add(playerId);
            }
        }

        // Keeps an accepted avatar on screen when the manager returns no texture. Otherwise the
        // texture is applied even when it is null or still fails the check.
        if(playerAvatar == null && isValidAvatar.Contains(playerId))
        {
            return;
        }

        avatarPanel[GetPlayerId(playerId)].SetAvatarTexture(playerAvatar);
    }

    public Texture GetPlayerAvatarTexture(int playerId)
    {
        return avatarPanel[GetPlayerId(playerId)].GetPlayerAvatarTexture();
    }

    public void ResetPlayerAvatar(int playerId)
    {
        avatarPanel[GetPlayerId(playerId)].ResetAvatar();
    }

    /// <summary>
    /// The manager recomputes rank and skill first, so that the refreshes read the new values. Only
    /// the local panel (id 0) is refreshed.
    /// </summary>
    public void UpdatePlayerRankAndSkill()
    {
        multiManager.UpdateRankAndSkill();
        RefreshPlayerRank(0);
        RefreshPlayerSkill(0);
    }

    public void RefreshPlayerRank(int playerId)
    {
        var rank = multiManager.GetPlayerRank(playerId);
        avatarPanel[GetPlayerId(playerId)].RefreshRank(rank);
    }

    public void RefreshPlayerSkill(int playerId)
    {
        var skill = multiManager.GetPlayerSkill(playerId);
        avatarPanel[GetPlayerId(playerId)].RefreshSkill(skill);
    }

    public void RefreshPlayerName(int playerId)
    {
        var playerName = multiManager.GetPlayerName(playerId);
        avatarPanel[GetPlayerId(playerId)].RefreshName(playerName, multiManager.GetPlayerSteamID(playerId));
    }

    public void RefreshPlayerFrame(int playerId, bool imLobbyOwner)
    {
        avatarPanel[GetPlayerId(playerId)].RefreshAvatarFrame(imLobbyOwner);
    }

    public void ResetPlayerName(int playerId)
    {
        avatarPanel[GetPlayerId(playerId)].ResetName();
    }

    public void ResetSkill(int playerId)
    {
        avatarPanel[GetPlayerId(playerId)].ResetSkill();
    }

    public void ResetRank(int playerId)
    {
        avatarPanel[GetPlayerId(playerId)].ResetRank();
    }

    public void ResetFrame(int playerId)
    {
        avatarPanel[GetPlayerId(playerId)].ResetFrame();
    }

    public void HidePlayersReadyText()
    {
        for (int i = 0; i < avatarPanel.Length; ++i)
        {
            avatarPanel[i].HideReadyText();
        }
    }
    /// <summary>
    /// Panel 0 and panels from index 3 up always show their ready text. Panels 1 and 2 show it only
    /// in the four-player layout.
    /// </summary>
    public void ShowPlayersReadyText()
    {
        for (int i = 0; i < avatarPanel.Length; ++i)
        {
            //te dwa pokazujemy tylko w wersji multi2
            if (i != 1 && i != 2)
            {
                avatarPanel[i].ShowReadyText();
            }
            else if (GameEngine.Instance.IsMultiForFour)
            {
                avatarPanel[i].ShowReadyText();
            }
        }
    }

    /// <summary>
    /// While the first shop panel is active, slot 0's timer goes to the shop instead of avatar
    /// panel 0. The same redirection is used by the timer show, hide and reset methods below.
    /// </summary>
    public void UpdateTimers(float value)
    {
        for (int i = 0; i < avatarPanel.Length; ++i)
        {
            if (i == 0 && GameEngine.Instance.IsPanelActive(PanelId.ShopPanel_1))
            {
                GameEngine.Instance.shops[0].UpdateTimer(value);
            }
            else
            {
                avatarPanel[i].UpdateTimer(value);
            }
        }
    }

    public void ShowPlayerTimerText(int playerId, float time)
    {
        if(playerId == 0 && GameEngine.Instance.IsPanelActive(PanelId.ShopPanel_1))
        {
            GameEngine.Instance.shops[0].ShowTimerText();
            GameEngine.Instance.shops[0].UpdateTimer(time);
        }
        else
        {
            avatarPanel[GetPlayerId(playerId)].ShowTimerText();
            avatarPanel[GetPlayerId(playerId)].UpdateTimer(time);
        }
    }

    public void HidePlayersTimerText()
    {
        for (int i = 0; i < avatarPanel.Length; ++i)
        {
            if (i == 0 && GameEngine.Instance.IsPanelActive(PanelId.ShopPanel_1))
            {
                GameEngine.Instance.shops[0].HideTimerText();
            }
            else
            {
                avatarPanel[i].HideTimerText();
            }
        }
    }

    public void ResetPlayersReadyText()
    {
        for (int i = 0; i < avatarPanel.Length; ++i)
        {
            // SetPlayerReadyText maps i through GetPlayerId. In the two-player layout, every index
            // from 1 up therefore clears panel 3.
            SetPlayerReadyText(i, false);
            if (i == 0 && GameEngine.Instance.IsPanelActive(PanelId.ShopPanel_1))
            {
                GameEngine.Instance.shops[0].HideTimerText();
            }
            else
            {
                avatarPanel[i].HideTimerText();
            }
        }
    }

    public void SetPlayerReadyText(int playerId, bool isReady)
    {
        avatarPanel[GetPlayerId(playerId)].SetReadyText(isReady);
    }

    public void PlayNextRound()
    {
        // The warmup panel calls OnWarmupFinished with a step number as it progresses.
        GameEngine.Instance.warmupPanel.PlayNextRound(multiManager.CurrentRound, OnWarmupFinished);
        GameEngine.Instance.BringInPanel(PanelId.WarmupPanel);
    }

    /// <summary>
    /// Step 1 starts the game through multiManager, and step 2 removes the warmup panel. Step 0 and
    /// unknown steps do nothing.
    /// </summary>
    void OnWarmupFinished(int step)
    {
        switch (step)
        {
            case 0:
                break;
            case 1:
                multiManager.StartGame();
                break;
            case 2:
                GameEngine.Instance.DismissPanel(PanelId.WarmupPanel);
                break;
        }
    }

    /// <summary>
    /// Shows an error or info message over the scene. It hides the warmup, dismisses every panel
    /// except the gray and environment panels, restores the shop's timber, and blocks player 0's
    /// input and collider before opening MessagePanel.
    /// </summary>
    public void ShowMessagePanel(string msg, bool onCenter)
    {
        ChangeStatusMsg(msg, onCenter);
        GameEngine.Instance.warmupPanel.Hide();
        List<PanelId> noPanels = new List<PanelId>();
        noPanels.Add(PanelId.GrayPanel);
        noPanels.Add(PanelId.EnvironmentPanel);
        SetTimberToBack();
        GameEngine.Instance.DismissActivePanels(noPanels);

        GameEngine.Instance.shops[0].RestoreTimber();

        GameEngine.Instance.environment.getTreeManager(0).InputAllowed = false;
        SetLumberjackCollider(0, false);
        GameEngine.Instance.BringInPanel(PanelId.MessagePanel);
    }

    /// <summary>
    /// Clears the manager's error flag, closes the panel, resets the status and ready texts, and
    /// only then tells the manager the connection failed.
    /// </summary>
    public void MessagePanelOK()
    {
        multiManager.ClearErrorVisble();
        GameEngine.Instance.playClick();
        GameEngine.Instance.DismissPanel(PanelId.MessagePanel);
        ChangeStatusMsg(" ", true);
        SetPlayerReadyText(0, false);
        SetPlayerReadyText(1, false);
        multiManager.ConnectionFailed();

    }

    public void QuickPlay()
    {
        // Input is blocked hard before the lobby request starts, so that further taps cannot send
        // a second request. QuickPlay, InviteFriend and CreateLobby all follow this order.
        UIManager.instance.blockInputHard = true;
        multiManager.SearchGameNow();
        GameEngine.Instance.playClick();
    }
    public void InviteFriend()
    {
        UIManager.instance.blockInputHard = true;
        multiManager.CreatePrivateLobby();
        GameEngine.Instance.playClick();
    }
    public void CreateLobby()
    {
        UIManager.instance.blockInputHard = true;
        multiManager.CreateLobby();
        GameEngine.Instance.playClick();
    }
    /// <summary>
    /// Turns off local tree input and resets the multiplayer manager before swapping back to the
    /// menu panels.
    /// </summary>
    public void BackFromMultiplayer()
    {
        GameEngine.Instance.environment.getTreeManager(0).InputAllowed = false;
        multiManager.Reset();
        GameEngine.Instance.rightAlignedButtonPanel.gameObject.SetActive(true);
        GameEngine.Instance.DismissPanel(PanelId.MultiplayerPanel);
        GameEngine.Instance.BringInPanel(PanelId.MenuPanel);
        GameEngine.Instance.playClick();
    }

    /// <summary>
    /// Moves the local lumberjack to z = 0 and puts its whole hierarchy on the lumberHead layer.
    /// Nothing happens if there is no lumberjack.
    /// </summary>
    public void SetTimberToBack()
    {
        if (GetTreeManager(0).lumberJack != null)
        {
            Transform lumberTr = GetTreeManager(0).lumberJack.transform;
            var pos = lumberTr.localPosition;
            pos.z = 0;
            lumberTr.localPosition = pos;
            GameEngine.Instance.SetLayerRecursively(lumberTr.gameObject, LayerMask.NameToLayer("lumberHead"));
        }
    }

    public void OnTimberSelected()
    {
        GameEngine.Instance.DismissPanel(PanelId.ShopPanel_1);
        GameEngine.Instance.BringInPanel(PanelId.AvatarPanel_1);
        SetTimberToBack();
        multiManager.OnTimberSelected();
    }

    /// <summary>
    /// The button is shown only to the server in network multiplayer with a Timbermill mode set and
    /// before round 1; everyone else gets it hidden. It is enabled only if Play Now was not yet
    /// pressed, this player is ready, at least 2 valid, alive, ready members exist, the client is
    /// waiting for an opponent or for ready, and no kick timer runs.
    /// </summary>
    public void UpdatePlayNowState()
    {
        if(GameEngine.Instance.mode != GameMode.NetworkMultiplayer ||
           GameEngine.TimbermillMode == TimbermillGameMode.None ||
           !multiManager.ImServer ||
            multiManager.CurrentRound > 0)
        {
            GameEngine.Instance.MoveLeaveLobbyButtonToOryginalPosition();
            playNowButton.gameObject.SetActive(false);
        }
        else
        {
            GameEngine.Instance.MoveLeaveLobbyButton();
            playNowButton.gameObject.SetActive(true);

            PlayNowState newState = PlayNowState.Normal;

            if(multiManager.PlayNow == false
                && multiManager.ImReady
                && multiManager.ValidAliveReadyLobbyMembersCount >= 2
                && (multiManager.ClientState == ClientState.WaitingForOponent || multiManager.ClientState == ClientState.WaitingForReady))
            {
                newState = PlayNowState.Normal;
            }
            else
            {
                newState = PlayNowState.Disabled;
            }

            if(newState == PlayNowState.Normal && multiManager.IsTimerActive(LobbyTimerType.Kick))
            {
                newState = PlayNowState.Disabled;
            }

            SetPlayNowState(newState);
        }
    }

    /// <summary>
    /// Last state applied to the button, so repeated calls with the same state skip the work.
    /// </summary>
    private PlayNowState prevState = PlayNowState.Hidden;

    private void SetPlayNowState(PlayNowState state)
    {
        // Without a button assigned, prevState is left unchanged, so a later call is not skipped.
        if (playNowButton == null)
        {
            return;
        }

        if(prevState == state)
        {
            return;
        }

        if (Platform.Current.AllowDebug)
        {
            Debug.LogFormat("SetPlayNowState state {0} => {1}", prevState, state);
        }

        prevState = state;

        switch (state)
        {
            case PlayNowState.Disabled:
            case PlayNowState.Hidden:
                GameEngine.Instance.MoveLeaveLobbyButton();
                playNowButton.SetControlState(UIButton.CONTROL_STATE.DISABLED);
                break;
            default:
                GameEngine.Instance.MoveLeaveLobbyButton();
                playNowButton.SetControlState(UIButton.CONTROL_STATE.NORMAL);
                break;
        }
    }

    /// <summary>
    /// When CurrentRound is 0, the end panel gives way to the rematch panel. Otherwise the player
    /// is marked ready and the manager checks whether everyone is.
    /// </summary>
    public void ToggleReadyEndPanel()
    {
        if (multiManager.CurrentRound == 0)
        {
            GameEngine.Instance.playClick();
            GameEngine.Instance.DismissEndMultiplayerPanel();
            GameEngine.Instance.BringInPanel(PanelId.RematchPanel);
        }
        else
        {
            multiManager.ChangeReadyState(true);
            GameEngine.Instance.playClick();
            GameEngine.Instance.DismissEndMultiplayerPanel();
            multiManager.CheckPlayersReadyState();
        }
    }
    public void LeaveLobby()
    {
        GameEngine.Instance.warmupPanel.Hide();
        multiManager.LeaveLobby();
        GameEngine.Instance.playClick();
    }

    public void PlayNow()
    {
        if (Platform.Current.AllowDebug)
        {
            Debug.Log("Play now");
        }
        multiManager.SetPlayNow(true);
    }

    /// <summary>
    /// In network play it returns to the lobby: ready is cleared, the lumber choice is reset to -1
    /// and the shop opens before the manager is told. In other modes it restarts the local
    /// multiplayer game.
    /// </summary>
    public void RematchYes()
    {
        if(GameEngine.Instance.mode == GameMode.NetworkMultiplayer)
        {           
            GameEngine.Instance.DismissPanel(PanelId.RematchPanel);
            multiManager.ChangeReadyState(false);

            GameEngine.Instance.playClick();
            GameEngine.Instance.DismissEndMultiplayerPanel();
            GameEngine.Instance.DismissPanel(PanelId.AvatarPanel_1);
            GameEngine.Instance.BringInPanel(PanelId.LobbyPanel);
            multiManager.ToggleReady(false);
            multiManager.UpdateLobbyLumberID(-1);
            GameEngine.Instance.dontShowShop = false;
            GameEngine.Instance.StopHandlingInput();
            GameEngine.Instance.ShowShopInMultiplayer();
            multiManager.OnRematchYes();
        }
        else
        {
            GameEngine.Instance.localMultiplayer.RestartGame();
            GameEngine.Instance.restartGame();
        }
    }

    /// <summary>
    /// Both branches reopen the end panel and dismiss the rematch panel; only network play also
    /// plays the click sound.
    /// </summary>
    public void RematchNo()
    {
        if (GameEngine.Instance.mode == GameMode.NetworkMultiplayer)
        {            
            GameEngine.Instance.playClick();           
            GameEngine.Instance.BringInEndMultiplayerPanel();
            GameEngine.Instance.DismissPanel(PanelId.RematchPanel);
        }
        else
        {
            GameEngine.Instance.BringInEndMultiplayerPanel();
            GameEngine.Instance.DismissPanel(PanelId.RematchPanel);
        }
    }

    /// <summary>
    /// Applies each panel's own current VoiceChatEnabled flag back to it, so the displayed state
    /// matches the stored flag.
    /// </summary>
    public void UpdateVoiceChatEnabled()
    {
        for (int i = 0; i < avatarPanel.Length; ++i)
        {
            SetVoiceChatEnabled(i, avatarPanel[i].VoiceChatEnabled);
        }
    }

    /// <summary>
    /// These voice chat helpers take a raw panel index, not a player id, so they do not go through
    /// GetPlayerId.
    /// </summary>
    public void SetVoiceChatEnabled(int panel, bool state)
    {
        avatarPanel[panel].SetVoiceChatEnabled(state);
    }

    public bool GetPlayerVoiceChatEnabled(int panel)
    {
        return avatarPanel[panel].VoiceChatEnabled;
    }

    public void SetVoiceChatActive(int panel, bool state)
    {
        avatarPanel[panel].SetVoiceChatActive(state);
    }

    public void SetVoiceChatListening(int panel, bool state)
    {
        avatarPanel[panel].SetVoiceChatListening(state);
    }
}
