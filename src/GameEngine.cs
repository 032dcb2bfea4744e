using UnityEngine;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The scene's main object: panels, sounds, the environment and its players, and the counters kept in
/// the profile.
/// </summary>
public class GameEngine : MonoBehaviour
{
	public enum State
	{
		Menu,
		Playing,
		GameOver,
		Pause
	}

	public static GameEngine Instance;
	public static TimbermillGameMode TimbermillMode = TimbermillGameMode.None;

	public GameMode mode;
	public State state;
	/// <summary>The skin settings.txt picks.</summary>
	public GameSkin skin;
	public event System.Action envInitialized;

	public MultiplayerScene multiplayerScene;
	public LocalMultiplayer localMultiplayer;
	public Environment[] environments;
	public Environment environment;
	public GameObject treePrefab;
	public Lumberjack[] lumberjacks;
	/// <summary>One panel per PanelId, in PanelId order.</summary>
	public UIPanel[] panels;
	public WarmupPanel warmupPanel;
	/// <summary>The end panels of the two-, four- and eight-player layouts.</summary>
	public EndPanel[] endPanels;
	public AvatarPanel avatarPanel;
	public Shop[] shops;
	public StripeManagerMulti stripeManagerMulti;
	public StripeManagerMulti stripeManagerMultiFour;
	public StripeManagerMulti stripeManagerMultiEight;
	public Transform rightAlignedButtonPanel;
	public UIPanel lobbyPanel;
	public Transform leaveLobbyButton;
	public TapsPanel tapsPanel;
	public LocalMultiplayerBackButtonPanel localMultiplayerBackButtonPanel;
	public SpriteText pointsText;
	public SpriteText scoreText;
	public Texture grayTimberTexture;
	public Color doneConditionColor = Color.green;
	public Color undoneConditionColor = Color.red;
	public Vector3 multiplayerGravity = new Vector3(0, -20, 0);
	public Vector3 singlePlayerGravity = new Vector3(0, -9.81f, 0);

	public AudioSource musicSource;
	public AudioSource soundSource;
	public AudioClip clickSound;
	public AudioClip countdownSound;
	public AudioClip goSound;
	public AudioClip memberLeftSound;
	public AudioClip connectedSound;
	public AudioClip lobbyConnectedSound;

	public bool playingMusic;
	public bool playingSound;
	public bool multiForFourFromSingle;
	public bool wasSinglelMultiplayer;
	public bool wasLocalMultiplayer;
	public bool dontShowShop;

	private TimbermillGameMode edition;
	private bool isMultiForFour;
	private bool profileLoaded;
	private bool showMainMenu;
	private bool mainMenuStopped;
	private bool handlingInput;
	private int environmentIndex = -1;
	private int treeSeed;
	private Vector3 leaveLobbyPosition;
	private List<PanelId> activePanels = new List<PanelId>();
	private int[] points = new int[8];
	private bool[] deadPlayers = new bool[8];
	private int[] localWins = new int[8];
	private int[] localBest = new int[8];
	private bool localRoundPlaying;

	private static readonly PanelId[] avatarPanelIds = { PanelId.AvatarPanel_1, PanelId.AvatarPanel_2, PanelId.AvatarPanel_3, PanelId.AvatarPanel_4, PanelId.AvatarPanel_5, PanelId.AvatarPanel_6, PanelId.AvatarPanel_7, PanelId.AvatarPanel_8 };
	private static readonly PanelId[] endPanelIds = { PanelId.EndMultiplayerGamePanel, PanelId.EndMultiplayerFourPanel, PanelId.EndMultiplayerEightPanel };

	public static int TimbermillPlayerCount
	{
		get
		{
			switch (TimbermillMode)
			{
				case TimbermillGameMode.FourPlayers:
					return 4;
				case TimbermillGameMode.EightPlayers:
					return 8;
				default:
					return 2;
			}
		}
	}

	void Awake()
	{
		Instance = this;
		skin = Settings.Skin;
		edition = TimbermillMode;
		isMultiForFour = edition != TimbermillGameMode.None;
		leaveLobbyPosition = leaveLobbyButton.localPosition;
	}

	/// <summary>
	/// Every panel starts dismissed; then the platform starts, which brings Initialize once Steam is up.
	/// </summary>
	void Start()
	{
		foreach (var panel in panels)
		{
			panel.Dismiss();
		}
		SetMultiForFour(isMultiForFour);
		Platform.Initialize();
	}

	/// <summary>
	/// Loads the profile, applies the music and sound settings and prepares the single-player scene,
	/// whose main menu shows unless StopShowMainMenu came first.
	/// </summary>
	public void Initialize()
	{
		MyProfilePrefs.Initialize();
		profileLoaded = true;
		playingMusic = MyProfilePrefs.GetInt("TIMBER_MUSIC", 1) == 1;
		playingSound = MyProfilePrefs.GetInt("TIMBER_SOUND", 1) == 1;
		ValidateCurrentLumberID();
		showMainMenu = !mainMenuStopped;
		multiplayerScene.PrepareScene(-1, -1, false, GameMode.SinglePlayer);
		if (playingMusic)
		{
			musicSource.clip = environment.music;
			musicSource.loop = true;
			musicSource.Play();
		}
	}

	public void StopShowMainMenu()
	{
		mainMenuStopped = true;
		showMainMenu = false;
	}

	void Update()
	{
		if (handlingInput && environment != null)
		{
			environment.HandleInput();
		}
	}

	/// <summary>
	/// The scene goes on quit, after every OnApplicationQuit: the profile is saved with what they changed.
	/// </summary>
	void OnDestroy()
	{
		if (profileLoaded)
		{
			MyProfilePrefs.Save();
		}
	}

	public void hideOptions()
	{
		DismissPanel(PanelId.MenuOptionsPanel);
		if (state == State.Pause)
		{
			state = State.Playing;
		}
	}

	// EDITIONS

	public bool IsMultiForFour
	{
		get { return isMultiForFour; }
	}

	public void SetMultiForFour(bool value)
	{
		isMultiForFour = value;
		if (value && wasSinglelMultiplayer)
		{
			multiForFourFromSingle = true;
		}
		multiplayerScene.PreparePanels(value, TimbermillMode == TimbermillGameMode.EightPlayers ? 5f : 2.5f);
		localMultiplayerBackButtonPanel.UpdatePosition();
	}

	// PANELS

	public void BringInPanel(PanelId panelId)
	{
		panels[(int)panelId].BringIn();
		if (panelId == PanelId.MenuOptionsPanel && state == State.Playing)
		{
			state = State.Pause;
		}
		if (!activePanels.Contains(panelId))
		{
			activePanels.Add(panelId);
		}
	}

	/// <summary>
	/// Leaving an options screen saves the profile, so changed settings survive a restart.
	/// </summary>
	public void DismissPanel(PanelId panelId, System.Action onDismissed = null)
	{
		panels[(int)panelId].Dismiss();
		activePanels.Remove(panelId);
		if (profileLoaded && (panelId == PanelId.OptionsPanel || panelId == PanelId.MenuOptionsPanel))
		{
			MyProfilePrefs.Save();
		}
		if (onDismissed != null)
		{
			onDismissed();
		}
	}

	public bool IsPanelActive(PanelId panelId)
	{
		return activePanels.Contains(panelId);
	}

	public void DismissActivePanels(List<PanelId> keep)
	{
		foreach (var panelId in activePanels.ToArray())
		{
			if (!keep.Contains(panelId))
			{
				DismissPanel(panelId);
			}
		}
	}

	public void RemovePanelFromList(PanelId panelId)
	{
		activePanels.Remove(panelId);
	}

	/// <summary>
	/// Moves where the panel shows: along x for a horizontal transition, along y otherwise.
	/// </summary>
	public void ReposTransitions(UIPanel panel, UIPanelManager.SHOW_MODE showMode, float offset, bool horizontal)
	{
		Vector3 pos = panel.transform.localPosition;
		if (horizontal)
		{
			pos.x = offset;
		}
		else
		{
			pos.y = offset;
		}
		panel.transform.localPosition = pos;
	}

	public void SetGrayPanel()
	{
		BringInPanel(PanelId.GrayPanel);
	}

	public void SetEnvironmentPanel()
	{
		BringInPanel(PanelId.EnvironmentPanel);
	}

	public void ResetEnvironmentPanel()
	{
		DismissPanel(PanelId.EnvironmentPanel);
	}

	/// <summary>
	/// Two players use slots 1 and 4, four players the first four, eight players all of them.
	/// </summary>
	public void BringInAvatarPanels()
	{
		for (int i = 0; i < avatarPanelIds.Length; i++)
		{
			bool shown = !IsMultiForFour ? (i == 0 || i == 3) : i < environment.PlayerCount;
			if (shown)
			{
				BringInPanel(avatarPanelIds[i]);
			}
		}
	}

	public void ShowAvatarPanel()
	{
		BringInPanel(PanelId.AvatarPanel);
	}

	private int EndPanelIndex
	{
		get
		{
			if (!IsMultiForFour)
			{
				return 0;
			}
			return mode == GameMode.NetworkMultiplayer && TimbermillMode == TimbermillGameMode.EightPlayers ? 2 : 1;
		}
	}

	public EndPanel endMuliplayerPanel
	{
		get { return endPanels[EndPanelIndex]; }
	}

	public void BringInEndMultiplayerPanel()
	{
		BringInPanel(endPanelIds[EndPanelIndex]);
	}

	public void DismissEndMultiplayerPanel()
	{
		DismissPanel(endPanelIds[EndPanelIndex]);
	}

	public void MoveLeaveLobbyButton()
	{
		leaveLobbyButton.localPosition = leaveLobbyPosition + new Vector3(-3f, 0, 0);
	}

	public void MoveLeaveLobbyButtonToOryginalPosition()
	{
		leaveLobbyButton.localPosition = leaveLobbyPosition;
	}

	public void ShowSinglePlayerMenu()
	{
		ShowAvatarPanel();
		BringInPanel(PanelId.MenuPanel);
	}

	public void ShowShopInMultiplayer()
	{
		if (dontShowShop)
		{
			return;
		}
		dontShowShop = true;
		DismissPanel(PanelId.AvatarPanel_1);
		BringInPanel(PanelId.ShopPanel_1);
		shops[0].OnShow();
	}

	// SOUND

	private void PlaySound(AudioClip clip)
	{
		if (playingSound)
		{
			soundSource.PlayOneShot(clip);
		}
	}

	public void playClick()
	{
		PlaySound(clickSound);
	}

	public void PlayCountdown(int value)
	{
		PlaySound(value > 0 ? countdownSound : goSound);
	}

	public void playMemberLeft()
	{
		PlaySound(memberLeftSound);
	}

	public void playOnMultiplayerConnected()
	{
		PlaySound(connectedSound);
	}

	public void playOnMultiplayerLobbyConnected()
	{
		PlaySound(lobbyConnectedSound);
	}

	// ENVIRONMENT AND PLAYERS

	public int RandomizeEnvironmentIndex(int lastIndex, bool isMultiplayer)
	{
		int index = Random.Range(0, environments.Length);
		if (environments.Length > 1 && index == lastIndex)
		{
			index = (index + 1) % environments.Length;
		}
		return index;
	}

	/// <summary>
	/// Builds a new environment for the mode; -1 picks a random environment or seed. Going back to
	/// single player also goes back to the edition the game started in.
	/// </summary>
	public void InitEnvironmentAndTimberVariables(int envId, int seed, GameMode gameMode)
	{
		mode = gameMode;
		handlingInput = false;
		if (mode == GameMode.SinglePlayer && (TimbermillMode != edition || isMultiForFour != (edition != TimbermillGameMode.None)))
		{
			TimbermillMode = edition;
			SetMultiForFour(edition != TimbermillGameMode.None);
		}
		if (envId < 0 || envId >= environments.Length)
		{
			envId = RandomizeEnvironmentIndex(environmentIndex, mode != GameMode.SinglePlayer);
		}
		environmentIndex = envId;
		treeSeed = seed < 0 ? Random.Range(0, int.MaxValue) : seed;
		if (environment != null)
		{
			environment.SelfDestroy();
		}
		environment = Instantiate(environments[envId]);
	}

	/// <summary>
	/// Grows the environment's trees and puts the woodcutters on them, then tells the listeners that
	/// the environment is ready.
	/// </summary>
	public void InitializeEnvironmentTimberObjects()
	{
		int playerCount = mode == GameMode.SinglePlayer ? 1 : !IsMultiForFour ? 2 : mode == GameMode.NetworkMultiplayer ? TimbermillPlayerCount : 4;
		environment.initEnvironment(this, treeSeed, playerCount);
		ResetPoints();
		ResetPlayersDeads();
		if (mode == GameMode.SinglePlayer)
		{
			ResetSinglePlayerVariables();
			initCurrentTimber(CurrentLumber, true, 0, false);
			environment.setTimberPlaying(0);
			handlingInput = true;
		}
		else if (mode == GameMode.LocalMultiplayer)
		{
			var free = Enumerable.Range(0, lumberjacks.Length).Where(IsUnlocked).ToList();
			int first = Mathf.Max(0, free.IndexOf(CurrentLumber));
			for (int i = 0; i < playerCount; i++)
			{
				initCurrentTimber(free[(first + i) % free.Count], true, i, false);
			}
		}
		if (envInitialized != null)
		{
			envInitialized();
		}
		if (mode == GameMode.SinglePlayer && showMainMenu)
		{
			showMainMenu = false;
			multiplayerScene.OnEnvironmentInitialized();
		}
	}

	/// <summary>
	/// The environment's trees are all the players' trees; it holds no others.
	/// </summary>
	public void InitializeExtraTrees()
	{
	}

	public void initCurrentTimber(int lumberId, bool colliderActive, int playerId, bool inFront)
	{
		if (environment.getTreeManager(playerId) == null)
		{
			return;
		}
		if (lumberId < 0 || lumberId >= lumberjacks.Length)
		{
			lumberId = 0;
		}
		var lumberjack = Instantiate(lumberjacks[lumberId]);
		if (inFront)
		{
			environment.setLumberJackInFront(lumberjack, colliderActive, playerId);
		}
		else
		{
			environment.setLumberJack(lumberjack, colliderActive, playerId);
		}
	}

	public void SetGrayTimberTexture(int playerId)
	{
		environment.setTimberTexture(grayTimberTexture, playerId);
	}

	public void SetLayerRecursively(GameObject target, int layer)
	{
		target.layer = layer;
		for (int i = 0; i < target.transform.childCount; i++)
		{
			SetLayerRecursively(target.transform.GetChild(i).gameObject, layer);
		}
	}

	public void updateLumberJack(int playerId, PlayerUpdateMessage msg)
	{
		environment.updateLumberJack(playerId, msg);
	}

	public void updateLumberJackDied(int playerId, PlayerDiedMessage msg)
	{
		environment.updateLumberJackDied(playerId, msg);
	}

	/// <summary>
	/// Only network play shows a stripe: the one of the current layout.
	/// </summary>
	public void InitializeStripeManager(GameMode gameMode)
	{
		var shown = gameMode == GameMode.NetworkMultiplayer ? multiplayerScene.StripeManager : null;
		stripeManagerMulti.gameObject.SetActive(shown == stripeManagerMulti);
		stripeManagerMultiFour.gameObject.SetActive(shown == stripeManagerMultiFour);
		stripeManagerMultiEight.gameObject.SetActive(shown == stripeManagerMultiEight);
	}

	public void StopHandlingInput()
	{
		handlingInput = false;
	}

	public void StartNewMultiplayerGame()
	{
		ResetPoints();
		state = State.Playing;
		handlingInput = true;
	}

	/// <summary>
	/// A chop on a player's tree. The first chop on the menu's tree starts a single-player game.
	/// </summary>
	public void AddPoint(int playerId)
	{
		points[playerId]++;
		if (mode == GameMode.SinglePlayer)
		{
			if (state != State.Playing)
			{
				StartSinglePlayerGame();
			}
			pointsText.Text = points[0].ToString();
		}
		else if (mode == GameMode.NetworkMultiplayer)
		{
			multiplayerScene.StripeManager.UpdateScores(points);
		}
	}

	public int GetPlayerPoints(int playerId)
	{
		return points[playerId];
	}

	public void ResetPoints()
	{
		points = new int[8];
		if (mode == GameMode.NetworkMultiplayer)
		{
			multiplayerScene.StripeManager.UpdateScores(points);
		}
	}

	public int GetPlayersBestScore(bool aliveOnly)
	{
		int best = 0;
		for (int i = 0; i < points.Length; i++)
		{
			if (!aliveOnly || !deadPlayers[i])
			{
				best = Mathf.Max(best, points[i]);
			}
		}
		return best;
	}

	public void KillPlayer(int playerId)
	{
		deadPlayers[playerId] = true;
	}

	public bool IsPlayerDead(int playerId)
	{
		return deadPlayers[playerId];
	}

	public int PlayersAlive
	{
		get
		{
			int alive = 0;
			for (int i = 0; i < environment.PlayerCount; i++)
			{
				if (!deadPlayers[i])
				{
					alive++;
				}
			}
			return alive;
		}
	}

	public void ResetPlayersDeads()
	{
		deadPlayers = new bool[8];
	}

	public void HandlePlayerDiedInMultiplayer(int playerId)
	{
		KillPlayer(playerId);
		StopHandlingInput();
	}

	/// <summary>
	/// The local player is out of a four- or eight-player round: grayed out until it ends.
	/// </summary>
	public void HandlePlayerDiedInFourMultiplayerGame(int playerId)
	{
		StopHandlingInput();
		BringInPanel(PanelId.GrayPanel);
	}

	public void HandlePlayerNotDiedInFourMultiplayerGame()
	{
		DismissPanel(PanelId.GrayPanel);
	}

	/// <summary>
	/// A woodcutter died in single-player or local play; online deaths go through the network client.
	/// </summary>
	public void HandleLumberjackDied(int playerId)
	{
		if (mode == GameMode.SinglePlayer)
		{
			state = State.GameOver;
			handlingInput = false;
			MyProfilePrefs.SetInt("timber_totalPoints", MyProfilePrefs.GetInt("timber_totalPoints", 0) + points[0]);
			MyProfilePrefs.SetInt("timber_totalRounds", MyProfilePrefs.GetInt("timber_totalRounds", 0) + 1);
			setScore(LeaderboardID.leaderboards_topscore, points[0], null);
			setScore(LeaderboardID.leaderboards_totalchunks, TotalPointsAll, null);
			DismissPanel(PanelId.InGamePanel);
			scoreText.Text = points[0].ToString();
			BringInPanel(PanelId.EndGamePanel);
		}
		else if (mode == GameMode.LocalMultiplayer)
		{
			KillPlayer(playerId);
			if (localRoundPlaying && PlayersAlive <= 1)
			{
				EndLocalMultiplayerRound();
			}
		}
	}

	private void StartSinglePlayerGame()
	{
		state = State.Playing;
		DismissActivePanels(new List<PanelId>());
		BringInPanel(PanelId.InGamePanel);
		if (SearchGameInSingle == 1)
		{
			multiplayerScene.multiManager.SearchGameInSingle();
		}
	}

	public void ResetSinglePlayerVariables()
	{
		state = State.Menu;
		points = new int[8];
		DismissPanel(PanelId.InGamePanel);
		DismissPanel(PanelId.EndGamePanel);
	}

	/// <summary>
	/// Starts a new single-player game on a new tree, or a new local match from round 1.
	/// </summary>
	public void restartGame()
	{
		if (mode == GameMode.LocalMultiplayer)
		{
			DismissPanel(PanelId.RematchPanel);
			localMultiplayer.StartMultiplayer();
			return;
		}
		ResetSinglePlayerVariables();
		treeSeed = Random.Range(0, int.MaxValue);
		environment.initEnvironment(this, treeSeed, 1);
		initCurrentTimber(CurrentLumber, true, 0, false);
		environment.setTimberPlaying(0);
		handlingInput = true;
		StartSinglePlayerGame();
		pointsText.Text = "0";
	}

	public void OnNextLocalMultiplayerRound()
	{
		tapsPanel.Setup(GameMode.LocalMultiplayer, 0f);
		BringInPanel(PanelId.TapsPanel);
		BringInPanel(PanelId.LocalMultiplayerBackButtonPanel);
		localMultiplayerBackButtonPanel.UpdatePosition();
		warmupPanel.PlayNextRound(localMultiplayer.CurrentRound, OnLocalWarmup);
		BringInPanel(PanelId.WarmupPanel);
	}

	private void OnLocalWarmup(int step)
	{
		if (step == 1)
		{
			ResetPoints();
			ResetPlayersDeads();
			for (int i = 0; i < environment.PlayerCount; i++)
			{
				environment.setTimberPlaying(i);
			}
			state = State.Playing;
			localRoundPlaying = true;
			handlingInput = true;
		}
		else if (step == 2)
		{
			DismissPanel(PanelId.WarmupPanel);
		}
	}

	/// <summary>
	/// The last woodcutter standing wins the round; three round wins end the match.
	/// </summary>
	private void EndLocalMultiplayerRound()
	{
		localRoundPlaying = false;
		handlingInput = false;
		state = State.GameOver;
		int winner = 0;
		for (int i = 0; i < environment.PlayerCount; i++)
		{
			localBest[i] = Mathf.Max(localBest[i], points[i]);
			if (!deadPlayers[i])
			{
				winner = i;
			}
		}
		localWins[winner]++;
		DismissPanel(PanelId.TapsPanel);
		endMuliplayerPanel.UpdateStats(localBest, points, localWins, winner, localWins[winner] >= 3);
		BringInEndMultiplayerPanel();
	}

	public void OnLocalMultiplayerEnded()
	{
		wasLocalMultiplayer = true;
		localRoundPlaying = false;
		handlingInput = false;
		ResetLocalMultiplayerValues();
		warmupPanel.Hide();
		DismissPanel(PanelId.TapsPanel);
		DismissPanel(PanelId.LocalMultiplayerBackButtonPanel);
		multiplayerScene.PrepareScene(-1, -1, false, GameMode.SinglePlayer);
	}

	public void ResetLocalMultiplayerValues()
	{
		localWins = new int[8];
		localBest = new int[8];
		ResetPoints();
		ResetPlayersDeads();
	}

	// SETTINGS

	public int SearchGameInSingle
	{
		get { return MyProfilePrefs.GetInt("TIMBER_SEARCH_IN_SINGLE", 0); }
		set { MyProfilePrefs.SetInt("TIMBER_SEARCH_IN_SINGLE", value); }
	}

	public bool VoiceChatEnabled
	{
		get { return MyProfilePrefs.GetInt("TIMBER_VOICE_CHAT", 1) == 1; }
		set { MyProfilePrefs.SetInt("TIMBER_VOICE_CHAT", value ? 1 : 0); }
	}

	// PROFILE, STATS AND SKILL

	public int LastRank
	{
		get { return MyProfilePrefs.GetInt("timber_lastRank", 0); }
		set { MyProfilePrefs.SetInt("timber_lastRank", value); }
	}

	public int LastSkill
	{
		get { return MyProfilePrefs.GetInt("timber_lastSkill", -1); }
		set { MyProfilePrefs.SetInt("timber_lastSkill", value); }
	}

	/// <summary>
	/// -1 before the first rated match, then 1000 times the weighted wins per rated match. Uploading
	/// forces the skill leaderboard entry, since skill can fall.
	/// </summary>
	public int UpdatePlayerSkill(bool upload = false)
	{
		int matches = MultiplayerScene.TotalMatches_SKILL;
		int skill = matches == 0 ? -1 : Mathf.RoundToInt(1000f * MyProfilePrefs.GetFloat("s_timber_winsSkill", 0f) / matches);
		LastSkill = skill;
		if (upload && skill >= 0)
		{
			Platform.Current.ReportScore(LeaderboardID.leaderboards_skill, skill, null, true);
		}
		return skill;
	}

	/// <summary>
	/// A won rated match. skillDifference is the winner's skill minus the opponent's, so a win over a
	/// stronger opponent counts for more: from half a win up to two.
	/// </summary>
	public void IncreaseMultiWins(ulong opponentSteamId, int skillDifference)
	{
		float weight = Mathf.Clamp(1f - skillDifference / 1000f, 0.5f, 2f);
		MyProfilePrefs.SetFloat("s_timber_winsSkill", MyProfilePrefs.GetFloat("s_timber_winsSkill", 0f) + weight);
	}

	public void ResetSkill()
	{
		MultiplayerScene.Set_TotalMatches_SKILL(0);
		MyProfilePrefs.SetFloat("s_timber_winsSkill", 0f);
		LastRank = 0;
		int skill = UpdatePlayerSkill();
		Platform.Current.ReportScore(LeaderboardID.leaderboards_skill, skill, null, true);
		avatarPanel.UpdateRank(LastRank, 0);
		avatarPanel.UpdateSkill(skill, 0);
		MyProfilePrefs.Save();
	}

	public int TotalMultiWins
	{
		get { return MyProfilePrefs.GetInt("timber_totalMultiWins", 0); }
		set { MyProfilePrefs.SetInt("timber_totalMultiWins", value); }
	}

	public int TotalOnlinePoints
	{
		get { return MyProfilePrefs.GetInt("timber_totalOnlinePoints", 0); }
		set { MyProfilePrefs.SetInt("timber_totalOnlinePoints", value); }
	}

	public int TotalOnlineRounds
	{
		get { return MyProfilePrefs.GetInt("timber_totalOnlineRounds", 0); }
		set { MyProfilePrefs.SetInt("timber_totalOnlineRounds", value); }
	}

	public int TotalPointsAll
	{
		get { return TotalOnlinePoints + MyProfilePrefs.GetInt("timber_totalPoints", 0); }
	}

	public int TotalRoundsAll
	{
		get { return TotalOnlineRounds + MyProfilePrefs.GetInt("timber_totalRounds", 0); }
	}

	public int BestPointsMulti
	{
		get { return MyProfilePrefs.GetInt("timber_bestPointsMulti", 0); }
	}

	public void SetBestMultiScore(int score)
	{
		MyProfilePrefs.SetInt("timber_bestPointsMulti", score);
	}

	public int Play10GamesWith7
	{
		get { return MyProfilePrefs.GetInt("timber_play10GamesWith7", 0); }
		set { MyProfilePrefs.SetInt("timber_play10GamesWith7", value); }
	}

	public void setScore(LeaderboardID leaderboard, int score, int[] details)
	{
		Platform.Current.ReportScore(leaderboard, score, details);
	}

	// CHARACTERS

	public int CurrentLumber
	{
		get { return MyProfilePrefs.GetInt("timber_currentLumber", 0); }
		set { MyProfilePrefs.SetInt("timber_currentLumber", value); }
	}

	public bool IsUnlocked(int lumberId)
	{
		return lumberId >= 0 && lumberId < lumberjacks.Length && (lumberjacks[lumberId].unlockType == UnlockType.Unlocked || MyProfilePrefs.GetInt("timber_unlocked_" + lumberId, 0) == 1);
	}

	public void ValidateCurrentLumberID()
	{
		if (!IsUnlocked(CurrentLumber))
		{
			CurrentLumber = 0;
		}
	}

	/// <summary>
	/// Unlocks the characters of that type whose count, when the type counts, reached their value.
	/// </summary>
	private void Unlock(UnlockType unlockType, int count = int.MaxValue)
	{
		for (int i = 0; i < lumberjacks.Length; i++)
		{
			if (lumberjacks[i].unlockType == unlockType && count >= lumberjacks[i].unlockValue && !IsUnlocked(i))
			{
				MyProfilePrefs.SetInt("timber_unlocked_" + i, 1);
				CheckUnlockedTimbermansNumber();
			}
		}
	}

	public void CheckUnlockedTimbermansNumber()
	{
		Platform.Current.SetStatsInt(StatisticID.characters_unlocked, Enumerable.Range(0, lumberjacks.Length).Count(IsUnlocked));
	}

	public void IncreaseTimberPlayCount(int lumberId)
	{
		MyProfilePrefs.SetInt("timber_playCount_" + lumberId, MyProfilePrefs.GetInt("timber_playCount_" + lumberId, 0) + 1);
		int games = MyProfilePrefs.GetInt("timber_gameRuns", 0) + 1;
		MyProfilePrefs.SetInt("timber_gameRuns", games);
		Unlock(UnlockType.GameRuns, games);
	}

	public void UpdateScorePerTimber(int score)
	{
		MyProfilePrefs.SetInt("timber_score_" + CurrentLumber, MyProfilePrefs.GetInt("timber_score_" + CurrentLumber, 0) + score);
		int total = MyProfilePrefs.GetInt("timber_scoreInGames", 0) + score;
		MyProfilePrefs.SetInt("timber_scoreInGames", total);
		Unlock(UnlockType.ScoreInGames, total);
	}

	/// <summary>
	/// The current character won an online match whose last round took fewer than 44 points.
	/// </summary>
	public void SetCurrentTimbermanTotalBelow44()
	{
		MyProfilePrefs.SetInt("timber_below44_" + CurrentLumber, 1);
		Unlock(UnlockType.MultiplayerScore);
	}

	/// <summary>
	/// Climbing up the skill ranking: a new rank better than the last one.
	/// </summary>
	public void CheckClimberUnlock(int rank)
	{
		if (LastRank > 0 && rank < LastRank)
		{
			Unlock(UnlockType.ClimberType);
		}
	}

	public void CheckTimberHookUnlock()
	{
		Unlock(UnlockType.TimberHookType, MultiplayerScene.TotalMatches);
	}

	public void UnlockZombie()
	{
		Unlock(UnlockType.ZombieType);
	}

	public void UnlockKrugger()
	{
		Unlock(UnlockType.KrugerType);
	}

	public void UnlockDevil()
	{
		Unlock(UnlockType.DevilType);
	}

	// ACHIEVEMENTS

	/// <summary>
	/// Killed by a branch after 180 chops in an online round.
	/// </summary>
	public void Check180BranchAchievement()
	{
		if (GetPlayerPoints(0) >= 180)
		{
			Platform.Current.UnlockAchievement(AchievementID.Branch180);
		}
	}

	/// <summary>
	/// A round won because the opponent's stripe ran out.
	/// </summary>
	public void CheckSpeedyTreelesAchievement(bool wonByPoints)
	{
		if (wonByPoints)
		{
			Platform.Current.UnlockAchievement(AchievementID.SpeedyTreeless);
		}
	}

	/// <summary>
	/// An online round played to its end.
	/// </summary>
	public void CheckSteamerAchievement()
	{
		Platform.Current.UnlockAchievement(AchievementID.Steamer);
	}

	/// <summary>
	/// The angel and the devil in one online round.
	/// </summary>
	public void CheckAngelVsDevilAchievement(List<int> lumberIds)
	{
		bool angel = lumberIds.Any(id => id >= 0 && id < lumberjacks.Length && lumberjacks[id].name == "Angel");
		bool devil = lumberIds.Any(id => id >= 0 && id < lumberjacks.Length && lumberjacks[id].unlockType == UnlockType.DevilType);
		if (angel && devil)
		{
			Platform.Current.UnlockAchievement(AchievementID.AngelVsDevil);
		}
	}

	/// <summary>
	/// Ten opponents put out of online rounds by points.
	/// </summary>
	public void IncreaseKilledPlayersByPoints()
	{
		int killed = MyProfilePrefs.GetInt("timber_killedByPoints", 0) + 1;
		MyProfilePrefs.SetInt("timber_killedByPoints", killed);
		if (killed >= 10)
		{
			Platform.Current.UnlockAchievement(AchievementID.KilledByPoints);
		}
	}
}
