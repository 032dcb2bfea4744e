/*
 * Runs the networked multiplayer lobby and match flow over Steam lobbies and P2P packets. It
 * covers searching, creating and joining lobbies, mapping members to player slots, readiness and
 * kick timers, the Connect handshake, round start and restart, and the exchange of hit and death
 * messages. Steam callbacks and Update drive nearly every step, while lobby keys (Seed, EnvId,
 * PlayNow, Version) and member keys (isReady, lumberId, Skill and others) carry shared state
 * between peers. The lobby owner acts as server: it broadcasts Connect, counts the replies in
 * connectedPlayers and sends StartGame. Assigning clientState also resets the watchdog and the
 * status text, so the order of state changes matters.
 */
using System.Collections;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;


public class MultiplayerManager : MonoBehaviour, INetworkClient, INetworkReceiver
{
	/// <summary>
	/// Sizes the slot table built in Start and the playerWins array. Slot indices run from 0 to 7,
	/// and UpdateLobbyMemberId reserves slot 0 for the local player.
	/// </summary>
	public const int MAX_PLAYERS = 8;
	/// <summary>
	/// UpdateLobbyData writes one of these six tags to the lobby's Version key, chosen by
	/// PlayerCount (8, 4 or anything else) and by the developer launch flag. FindLobby matches tags
	/// by exact string equality, and LobbyEnter switches the local mode to the one the joined
	/// lobby's tag belongs to.
	/// </summary>
	public const string NetworkReleaseVersion = "1.23";
	public const string TimbermillReleaseVersion = "4.23";
	public const string For8_TimbermillReleaseVersion = "14.23";
	public const string NetworkDeveloperVersion = "9.92";
	public const string TimbermillDeveloperVersion = "9.42";
	public const string For8_TimbermillDeveloperVersion = "19.42";

	public MultiplayerScene multiplayerScene;
	public SingleLobbyPanel singleLobbyPanel;

	/// <summary>
	/// Counts unscaled seconds while a lobby exists, and is reset on LobbyEnter and MemberLeft.
	/// MemberEntered compares it with 5 to choose which join sound to play.
	/// </summary>
	private float timeInLobby;

	public Dictionary<LobbyTimerType, LobbyTimer> lobbyTimers;
	private float lobbySearchTime;
	private bool onLobbySearch;
	private float kickTime;
	private bool updateKickTime;
	private float waitTime;
	private bool updateWaitTime;
	/// <summary>
	/// Holds the owner SteamID read from the lobby's SteamID key in the first round of a two-player
	/// match. FindLobby then prefers lobbies owned by anyone else; while it is zero the preference
	/// is off.
	/// </summary>
	private ulong prevOpponent;
	private SteamNetwork steamNetwork;

	/// <summary>
	/// Set once the kick flow has forced readiness or a two-player kick has expired with the local
	/// player ready. While set, Update and CheckPlayersReady start no new kick timer; LobbyEnter,
	/// Reset and MemberLeft clear it.
	/// </summary>
	[SerializeField] private bool wasKicked;
	
	[SerializeField] private ClientState _clientState;

	/// <summary>
	/// Unscaled time at which CheckWatchDog reports a timeout; any negative value keeps the
	/// watchdog disabled.
	/// </summary>
	private float nextTimeOut = -1f;

	/// <summary>
	/// Set in LobbyEnter when the owner entered through CreatingPrivateLobby. OpenLobby uses it to
	/// restore the friends-only type, and EnvironmentInitialized uses it to open the invite dialog.
	/// </summary>
	private bool isPrivateLobby;
	private float startGameTime;
	/// <summary>
	/// joinLobbyNow and joinLobbyFromSingle are set by the three search methods and decide how
	/// OnLobbyMatchList handles the result: join at once, hand the result to the single-player
	/// panel, or keep the current lobby and search again.
	/// </summary>
	private bool joinLobbyNow;
	private bool joinLobbyFromSingle;
	/// <summary>
	/// Raised for one second by GameNotFoundDelay so that UpdateClientStateMsgStatus hides the
	/// animated dots under the "Game not found" text.
	/// </summary>
	private bool notFoundGame;
	/// <summary>
	/// Guards OnRestartGame: the first call sets it, and a later call from a non-owner returns at
	/// once. StartNewRound, LobbyEnter and Reset clear it.
	/// </summary>
	private bool isWaitingForRestart;
	private bool wasMin;
	/// <summary>
	/// SteamIDs that sent the server a Connect since it last broadcast one. CheckStartGame compares
	/// this count, plus one for the server itself, with the players expected.
	/// </summary>
	private List<ulong> connectedPlayers = new List<ulong>();
	/// <summary>
	/// Opponents whose introduction has already started, so that OnOpponentDataReceived and
	/// OnRematchYes do not play it twice. StopOpponentPresentation removes an entry and LobbyEnter
	/// clears the list.
	/// </summary>
	private List<ulong> presentetedPlayers = new List<ulong>();

	private void Awake()
	{
		// Writes the backing field directly, so none of the setter's watchdog or status-text side
		// effects run before Start has wired up steamNetwork.
		_clientState = ClientState.None;
	}

	/// <summary>
	/// dotTime grows by 2 per second and dotCount is its floor modulo 3, giving the cycling 0, 1, 2
	/// dot animation.
	/// </summary>
	private float dotTime;
	private int dotCount;

	public int PlayerCount
	{
		get
		{
			return GameEngine.TimbermillPlayerCount;
		}
	}

	public void DisableWatchDog()
	{
		nextTimeOut = -1f;
	}

	public void EnableWatchDog(float timeout)
	{
		// Arms the watchdog relative to unscaled time, so pausing or slowing the game does not
		// delay it. For example, timeout 10 at unscaledTime 100 fires once time passes 110; a
		// negative timeout disables it instead.
		if (timeout >= 0)
		{
			nextTimeOut = Time.unscaledTime + timeout;
		}
		else
		{
			nextTimeOut = -1f;
		}
	}

	private bool CheckWatchDog()
	{
		// A negative deadline means the watchdog is off, which is the state DisableWatchDog and
		// Awake leave behind.
		if (nextTimeOut < 0)
		{
			return false;
		}
		
		if (Time.unscaledTime > nextTimeOut)
		{
			return true;
		}
		return false;
	}

	public SteamNetwork SteamNetwork
	{
		get
		{
			return steamNetwork;
		}
	}

	/// <summary>
	/// Every assignment, including assigning the same value again, logs the state, re-arms or
	/// disables the watchdog and rewrites the status text. ClearClientStateAfterError and Awake
	/// bypass this by writing _clientState directly.
	/// </summary>
	private ClientState clientState
	{
		get
		{
			return _clientState;
		}
		set
		{
			_clientState = value;

			if (Platform.Current.AllowDebug)
			{
				Debug.LogFormat("Client state {0}", _clientState);
			}
			
			switch (_clientState)
			{
				// Searching and creating get a 10 s watchdog, and the connect and restart states
				// get 30 s. If Update sees the deadline pass, OnNetworkTimeOut leaves the lobby
				// with an error.
				case ClientState.SearchingLobby:
					EnableWatchDog(10f);
					multiplayerScene.ChangeStatusMsg("Searching for opponent.", true);
					break;

				case ClientState.WaitingForOponent:
					DisableWatchDog();
					// Picks the plural text when two or more seats are still empty. With
					// PlayerCount 4, two Steam members and no dead placeholders, 4 > 2 + 1 + 0, so
					// "opponents" is shown; with three members 4 > 4 fails.
					if (PlayerCount > steamNetwork.GetNumLobbyMembers() + 1 + deadMembers.Count)
					{
						multiplayerScene.ChangeStatusMsg("Waiting for opponents.");
					}
					else
					{
						multiplayerScene.ChangeStatusMsg("Waiting for opponent.");
					}
					multiplayerScene.UpdatePlayNowState();
					break;

				case ClientState.WaitingForReady:
					DisableWatchDog();
					multiplayerScene.ChangeStatusMsg("Waiting for ready.");
					multiplayerScene.UpdatePlayNowState();
					break;

				case ClientState.Connecting:
					// The owner clears PlayNow in lobby data when the match starts connecting, so
					// later waits in the lobby begin without the play-now shortcut.
					if (ImServer)
					{
						SetPlayNow(false);
					}
					
					EnableWatchDog(30f);
					multiplayerScene.ChangeStatusMsg("Connecting.", true);
					break;

				case ClientState.Connected:
					if (ImServer)
					{
						SetPlayNow(false);
					}
					
					EnableWatchDog(30f);
					multiplayerScene.ChangeStatusMsg("Connecting.", true);
					break;

				case ClientState.CreatingLobby:
				case ClientState.CreatingPrivateLobby:
					EnableWatchDog(10f);
					multiplayerScene.ChangeStatusMsg("Creating lobby.", true);
					break;

				case ClientState.RestartingConnection:
					EnableWatchDog(30f);
					multiplayerScene.ChangeStatusMsg("Connecting.", true);
					break;
				
				case ClientState.RestartingScene:
					EnableWatchDog(30f);
					multiplayerScene.ChangeStatusMsg("Connecting.", true);
					break;

				// Gameplay states clear the status text and stop the watchdog; disconnects during
				// play are caught instead by the 60 s packet timeout in Update.
				case ClientState.WarmUp:
				case ClientState.Playing:
					multiplayerScene.ChangeStatusMsg(string.Empty);
					DisableWatchDog();
					break;
				case ClientState.Presentation:
					DisableWatchDog();
					break;

				default:
					DisableWatchDog();
					break;
			}
		}
	}

	private void UpdateClientStateMsgStatus()
	{
		// Animation example: after 1.3 s of frames dotTime is 2.6, the floor is 2 and 2 % 3 gives
		// two dots; at 1.6 s dotTime is 3.2, giving zero dots again. The cycle repeats every 1.5
		// s.
		dotTime = dotTime + Time.deltaTime * 2f;
		dotCount = Mathf.FloorToInt(dotTime) % 3;
		
		var dots = string.Empty;
		for (var i = 0; i < dotCount; i++)
		{
			dots += ".";
		}

		if (multiplayerScene.statusMsg.PlainText.Length > 0)
		{
			multiplayerScene.statusDots.Text = dots;
		}
		
		// Dots are only positioned while waiting or connecting states are active; every other
		// state, and the not-found message, blanks them.
		switch (_clientState)
		{
			case ClientState.CreatingLobby:			
			case ClientState.SearchingLobby:		
			case ClientState.WaitingForOponent:		
			case ClientState.WaitingForReady:		
			case ClientState.Connecting:		
			case ClientState.RestartingConnection:		
			case ClientState.Connected:							
			case ClientState.Died:							
			case ClientState.CreatingPrivateLobby:							
				if (!notFoundGame)
				{
					ShowDots();
				}
				else
				{
					HideDots();
				}
				break;
			default:
				HideDots();
				break;
		}
	}
	
	private void ShowDots()
	{
		// With no status text there is nothing to trail, so the dot text is blanked instead of
		// being positioned.
		if (multiplayerScene.statusMsg.PlainText.Length == 0)
		{
			multiplayerScene.statusDots.Text = string.Empty;
			return;
		}
		
		// Places the dots at the insertion point of the last character, shifted right by that
		// character's width, so they follow the end of the message whatever its length.
		var pos = multiplayerScene.statusMsg.GetInsertionPointPos(multiplayerScene.statusMsg.PlainText.Length - 1);
		pos.y += 0.78125f;
		pos.x += multiplayerScene.statusMsg.GetWidth(multiplayerScene.statusMsg.PlainText[multiplayerScene.statusMsg.PlainText.Length - 1].ToString()); 
		multiplayerScene.statusDots.transform.position = pos;
	}
	
	private void HideDots()
	{
		multiplayerScene.statusDots.Text = string.Empty;
	}

	public ClientState ClientState
	{
		get
		{
			return _clientState;
		}
	}

	/// <summary>
	/// Writes the backing field instead of the property, so the state returns to None without
	/// re-arming the watchdog or touching the status text.
	/// </summary>
	public void ClearClientStateAfterError()
	{
		_clientState = ClientState.None;
	}

	/// <summary>
	/// Peers with an open P2P session. An entry is added when a reliable send succeeds or a session
	/// request is accepted, and it is removed when the session is closed. Update pings them while
	/// the list is non-empty.
	/// </summary>
	private List<CSteamID> steamIDRemote = new List<CSteamID>();
	/// <summary>
	/// Maps slot index (0 to MAX_PLAYERS - 1) to SteamID, with 0 marking an empty slot. Start fills
	/// every key, so the indexers used on it do not throw for valid slots.
	/// </summary>
	private Dictionary<int, ulong> lobbyMemberByIds = new Dictionary<int, ulong>();	
	/// <summary>
	/// SteamID to member, rebuilt by RefreshLobbyMembers from the current Steam member list plus
	/// every entry of deadMembers. Broadcast sends and every count property walk this map.
	/// </summary>
	private Dictionary<ulong, LobbyMember> lobbyMembers = new Dictionary<ulong, LobbyMember>();	
	/// <summary>
	/// Seats that still count towards PlayerCount but have no live player. CheckLobbyMembersCount
	/// adds placeholders keyed by their loop index, and MemberLeftFromTimbermill adds copies of
	/// departed players keyed by SteamID.
	/// </summary>
	private Dictionary<ulong, LobbyMember> deadMembers = new Dictionary<ulong, LobbyMember>();	

	public bool ImServer
	{
		get
		{
			// The lobby owner is the server; without a lobby no one is.
			if (steamNetwork.IsLobbyExist)
				return steamNetwork.IamLobbyOwner;
			
			return false;
		}
	}

	public bool IsOwnerReady
	{
		get
		{
			var lobbyOwner = LobbyOwner;
			if (lobbyOwner == null)
			{
				return false;
			}
			
			return lobbyOwner.isReady;
		}
	}

	public bool ImReady
	{
		get
		{
            if (steamNetwork.IsLobbyExist)
            {
                // The local player's readiness is read from slot 0 of the cached member table, so
                // it lags the lobby data until the table holds the local member.
                var my = this.GetLobbyMemberById(0);
                if (my != null)
                {
                    return my.isReady;
                }
            }
            
			return false;
		}
	}

	private int currentRound;
	/// <summary>
	/// Wins per slot index, incremented when a round ends and replaced by a fresh zeroed array in
	/// ResetWins.
	/// </summary>
	private int[] playerWins = new int[MAX_PLAYERS];
	/// <summary>
	/// Per-round results, appended by UpdateMyScores and read by EndOfMatch for unlocks before
	/// ResetWins clears them.
	/// </summary>
	private List<bool> myWinLoseStreak = new List<bool>();
	private List<int> myScoresStreak = new List<int>();
	
	public int CurrentRound
	{
		get
		{
			return this.currentRound;
		}
	}
	
	public int GetPlayerWins(int playerId)
	{
		return this.playerWins[playerId];
	}

	void Start()
	{
		// Start needs the Steam platform object, so the cast assumes Platform.Current is a
		// SteamPlatform; the receiver registration routes Steam callbacks to this object.
		steamNetwork = (Platform.Current as SteamPlatform).Network;
		steamNetwork.SetReceiver(this);

		this.lobbyMemberByIds = new Dictionary<int, ulong>();

		// Seeds every slot with 0 so that UpdateLobbyMemberId can find free slots and the slot
		// indexers never miss.
		for (var i = 0; i < MAX_PLAYERS; i++)
		{
			this.lobbyMemberByIds.Add(i, 0);
		}

		this.lobbyTimers = new Dictionary<LobbyTimerType, LobbyTimer>();
		// The three lobby timers share one callback, OnLobbyTimer, which dispatches on the timer
		// type. Their default timeouts are 5 for Search, 10 for Kick and 15 for Wait, and
		// StartTimer can override the timeout.
		this.lobbyTimers.Add(LobbyTimerType.Search, new LobbyTimer(LobbyTimerType.Search, 5, OnLobbyTimer));
		this.lobbyTimers.Add(LobbyTimerType.Kick, new LobbyTimer(LobbyTimerType.Kick, 10, OnLobbyTimer));
		this.lobbyTimers.Add(LobbyTimerType.Wait, new LobbyTimer(LobbyTimerType.Wait, 15, OnLobbyTimer));

		// When launched with a lobby id on the command line, the main menu is skipped and the join
		// runs one frame later through WasInvited.
		var wasInvitedLobbyId = WasInvitedToLobby();
		if (wasInvitedLobbyId > 0)
		{
			GameEngine.Instance.StopShowMainMenu();
			StartCoroutine(WasInvited(wasInvitedLobbyId));
		}

		multiplayerScene.SetInputAllowed(PlayerId.One, false);
		GameEngine.Instance.envInitialized += this.EnvironmentInitialized;		
	}

	/// <summary>
	/// Runs whenever the scene environment finishes loading, and branches on the state that
	/// requested the load. WaitingForLoadScene is the first entry into a lobby, LeavingLobby is the
	/// return to single player, and RestartingScene is a rebuild between rounds followed by a fresh
	/// Connect handshake.
	/// </summary>
	private void EnvironmentInitialized()
	{
		if (this.clientState == ClientState.WaitingForLoadScene)
		{
		    // The lobby may have been lost while the scene loaded; in that case the scene is left
		    // instead of set up.
		    if (!this.steamNetwork.IsLobbyExist)
			{
				this.multiplayerScene.LeaveLobby();
				return;
			}
		    
			this.multiplayerScene.SetUpLumberJack(GameEngine.Instance.CurrentLumber, 0, false, false);
			
			// Dead placeholders count as occupied seats, so four-player modes can reach
			// WaitingForReady with fewer real members than PlayerCount.
			if (this.steamNetwork.GetNumLobbyMembers() + this.deadMembers.Count < this.PlayerCount)
            {
                this.clientState = ClientState.WaitingForOponent;
            }
            else if (this.clientState != ClientState.Presentation)
            {
                this.clientState = ClientState.WaitingForReady;
            }

            GameEngine.Instance.BringInPanel(PanelId.LobbyPanel);
            this.WaitForAllOpponentsData();

            this.multiplayerScene.OnEnvironmentInitialized();
			
            GameEngine.Instance.dontShowShop = false;
			GameEngine.Instance.ShowShopInMultiplayer();
			
			if (this.isPrivateLobby)
			{
				this.InviteFriend();
			}
		}
		else if (this.clientState == ClientState.LeavingLobby)
		{
			this.Reset();
			this.multiplayerScene.OnEnvironmentInitialized();
		}
		else if (this.clientState == ClientState.RestartingScene)
		{
		    if (!this.steamNetwork.IsLobbyExist)
            {
                this.multiplayerScene.LeaveLobby();
                return;
            }
    	    
            this.RefreshLobbyMembers();

            this.multiplayerScene.SetUpLumberJack(GameEngine.Instance.CurrentLumber, 0, false, false);
            for (var i = 1; i < this.PlayerCount; i++)
            {
                var opp = this.GetLobbyMemberById(i);

                if (opp != null && !opp.isDead)
                {
                    this.multiplayerScene.SetUpLumberJack(opp.lumberId, i, false, false);
                }
            }
			
            this.multiplayerScene.SetTimberToBack();
			this.directions = new List<byte>();
			this.strengths = new List<byte>();

			for (var playerId = 0; playerId < this.PlayerCount; playerId++)
			{
				var tree = this.multiplayerScene.GetTreeManager(playerId);
				if (tree != null)
				{
					tree.networkClient = this;
				}
			}

            // The owner broadcasts Connect and collects replies in connectedPlayers, which must be
            // emptied first so that CheckStartGame counts only this round's replies. A client
            // sends Connect straight to the owner.
            this.clientState = ClientState.RestartingConnection;
			this.connectedPlayers.Clear();
			if (this.ImServer)
			{
				if (Platform.Current.AllowDebug)
				{
					Debug.Log("SEND SERVER CONNECT!");
				}

				this.SendP2PPacket(new BaseServerMessage(TimbermanNetworkMessage.Connect));
			}
			else
			{
				var ownerID = SteamMatchmaking.GetLobbyOwner(this.steamNetwork.Lobby);
				if (Platform.Current.AllowDebug)
				{
					Debug.Log("SEND CLIENT CONNECT!");
				}
				
				this.SendP2PPacket(ownerID, new BaseServerMessage(TimbermanNetworkMessage.Connect));
				this.SendP2PPacket(new BaseServerMessage(TimbermanNetworkMessage.Ping), ownerID);
			}
			
			multiplayerScene.OnEnvironmentInitializedAgain();
		}
	}

	public void UpdateLobbyLumberID(int lumberId)
	{
		// Publishes the choice to the lobby so opponents see it through OnLobbyDataUpdate, then
		// mirrors it into the cached local member so checks in this frame agree.
		this.steamNetwork.SetLobbyMemberData("lumberId", lumberId.ToString());
		var my = this.GetLobbyMemberById(0);
		if (my != null)
		{
			my.lumberId = lumberId;
		}
	}
	
	public void UpdateLobbyVoiceChatState()
	{
		this.steamNetwork.SetLobbyMemberData("VoiceChat", GameEngine.Instance.VoiceChatEnabled.ToString());
		multiplayerScene.UpdateVoiceChatEnabled();
	}

	public void OnTimberSelected()
	{
		// Stops every coroutine on this object, including a pending WasInvited or DelayStartGame,
		// before marking the local player ready with the chosen lumberjack.
		this.StopAllCoroutines();

		this.UpdateLobbyLumberID(GameEngine.Instance.CurrentLumber);
		this.SetReady();
		UIGamepadManager.instance.HoverFocusTo(GameEngine.Instance.lobbyPanel.buttonToHover);

		// An owner alone in the lobby just waits. Otherwise the match starts if everyone is ready;
		// if not, the state reflects whether seats are still empty or only readiness is missing.
		if (this.steamNetwork.IamLobbyOwner && this.steamNetwork.GetNumLobbyMembers() == 1)
        {
            this.clientState = ClientState.WaitingForOponent;
        }
        else if (this.clientState != ClientState.Presentation)
        {
            var ready = this.AreAllPlayersReady();
            if (ready)
            {
                this.PlayersReadyInLobby();
            }
            else
            {
                if (this.steamNetwork.GetNumLobbyMembers() + this.deadMembers.Count < this.PlayerCount)
                {
                    this.clientState = ClientState.WaitingForOponent;
                }
                else
                {
                    this.clientState = ClientState.WaitingForReady;
                }

                GameEngine.Instance.BringInPanel(PanelId.LobbyPanel);
            }
        }
	}

	private IEnumerator WasInvited(ulong lobbyId)
	{
		// Yielding once delays the join by a frame, after Start has finished wiring the network
		// receiver.
		yield return null;
		var lobby = new CSteamID(lobbyId);
		if (Platform.Current.AllowDebug)
		{
			Debug.Log("WasInvited to lobby: " + lobby.m_SteamID);
		}		
		this.JoinLobby(lobby);
	}

	private ulong WasInvitedToLobby()
	{
		try
		{
			// Looks for "+connect_lobby" followed by a numeric id. A flag given as the last
			// argument or a non-numeric id throws, and the catch turns that into 0, which the
			// caller treats as no invite.
			var args = System.Environment.GetCommandLineArgs();
			for (var i = 0; i < args.Length; i++)
			{
				if (args[i] == "+connect_lobby")
				{
					return System.Convert.ToUInt64(args[i + 1]);
				}
			}

			return 0;
		}
		catch
		{
			return 0;
		}

	}

	public string GetLocalPlayerName()
	{
		return SteamFriends.GetPersonaName();
	}

	private void ClearLobbyMember(int playerId)
	{
		this.lobbyMemberByIds[playerId] = 0;
	}

	private void CheckLobbyMembersCount()
	{
		// Only modes with four or more players fill empty seats. deadCount is PlayerCount minus
		// the entries in lobbyMembers, which already include earlier placeholders; with 4 players
		// and 3 entries, one placeholder is added.
		if (this.PlayerCount >= 4)
		{
			var deadCount = PlayerCount - this.lobbyMembers.Count;
			if (deadCount > 0)
			{
				var usedIds = new List<int>();
				for (var i = 0; i < deadCount; i++)
				{
					// Placeholders are dead, valid and ready, so readiness checks skip them and
					// broadcast sends leave them out.
					var member = new LobbyMember();
					member.isDead = true;
					member.isValid = true;
					member.isReady = true;
					
					// Takes the first slot whose SteamID is 0 and was not already taken in this
					// pass, so two placeholders never share a slot.
					for (var j = 0; j < this.PlayerCount; j++)
					{
						if (this.lobbyMemberByIds[j] == 0 && !usedIds.Contains(j))
						{
							member.playerId = j;
							usedIds.Add(j);
							break;
						}
					}

                    // Placeholders are keyed by their loop index, so a key already present from an
                    // earlier call is kept rather than replaced.
                    if (!this.deadMembers.ContainsKey((ulong) i))
                    {
                        this.deadMembers.Add((ulong) i, member);
                    }
					
					multiplayerScene.ResetPlayerAvatarPanel(member.playerId);
					this.multiplayerScene.SetPlayerReadyText(member.playerId, true);

					if (Platform.Current.AllowDebug)
					{
						Debug.LogWarning("New deadmember! id: " + member.playerId);
					}
				}

				// Rebuilding merges the new placeholders from deadMembers into lobbyMembers.
				this.RefreshLobbyMembers();
			}
		}
	}

	/// <summary>
	/// Empties the member map and every slot, so the next RefreshLobbyMembers assigns slots from
	/// scratch. Only keys that exist are written, so the slot dictionary keeps all MAX_PLAYERS
	/// keys.
	/// </summary>
	private void ClearLobbyMembers()
	{
		this.lobbyMembers = new Dictionary<ulong, LobbyMember>();
		this.lobbyMembers.Clear();
		
		this.multiplayerScene.ResetValidAvatars();

		for (var i = 0; i < MAX_PLAYERS; i++)
		{
			if (this.lobbyMemberByIds.ContainsKey(i))
			{
				this.lobbyMemberByIds[i] = 0;
			}
		}
	}

	/// <summary>
	/// Gives a member a stable slot. If its SteamID already owns a slot, that slot is reused;
	/// otherwise the first empty slot in enumeration order is taken. Slot 0 is skipped for anyone
	/// but the local player: with the local player in slot 0, the first remote member gets 1 and
	/// the next gets 2. If no slot is free, id stays -1 and the member keeps its previous playerId.
	/// </summary>
	public void UpdateLobbyMemberId(LobbyMember member)
	{
		var id = -1;
		if (!this.lobbyMemberByIds.ContainsValue(member.steamID.m_SteamID))
		{
			foreach (var pair in this.lobbyMemberByIds)
			{
				if (pair.Value == 0)
				{
					if (pair.Key == 0 && this.steamNetwork.GetSteamID() != member.steamID.m_SteamID)
					{
						continue;
					}
					id = pair.Key;
					if (Platform.Current.AllowDebug)
					{
						Debug.Log("UpdateLobbyMemberId-> New member in dictonary! Id: " + id);
					}
					break;
				}
			}
		}
		else
		{
			foreach (var pair in this.lobbyMemberByIds)
			{
				if (pair.Value == member.steamID.m_SteamID)
				{
					id = pair.Key;
					if (Platform.Current.AllowDebug)
					{
						Debug.Log("UpdateLobbyMemberId-> Found member in dictonary! Id: " + id);
					}
					break;
				}
			}
		}

		if (id >= 0)
		{
			member.playerId = id;
			this.lobbyMemberByIds[id] = member.steamID.m_SteamID;
		}
	}

	/// <summary>
	/// Builds a fresh member from the seven member-data keys each peer publishes in
	/// UpdateLobbyMemberData. Each key that is missing or fails to parse sets isValid to false, and
	/// the parse writes the type's default into that field.
	/// </summary>
	private LobbyMember RefreshLobbyMember(CSteamID steamID)
	{
		var member = new LobbyMember();
		member.steamID = steamID;		
		member.name = this.steamNetwork.GetLobbyMemberData(steamID, "Name");

		if (string.IsNullOrEmpty(member.name))
		{
			if (Platform.Current.AllowDebug)
			{
				Debug.LogWarning("Member name is empty!");
			}
			member.isValid = false;
		}

		if (!int.TryParse(this.steamNetwork.GetLobbyMemberData(steamID, "lumberId"), out member.lumberId))
		{
			if (Platform.Current.AllowDebug)
			{
                Debug.LogWarning("Member lumber id is invalid!");
			}
            member.isValid = false;
		}

		if (!bool.TryParse(this.steamNetwork.GetLobbyMemberData(steamID, "isReady"), out member.isReady))
		{
			if (Platform.Current.AllowDebug)
			{
                Debug.LogWarning("Member isReady flag is invalid!");
			}
            member.isValid = false;
		}

		if (!int.TryParse(this.steamNetwork.GetLobbyMemberData(steamID, "Best"), out member.bestScore))
		{
			if (Platform.Current.AllowDebug)
			{
                Debug.LogWarning("Member Best flag is invalid!");
			}
            member.isValid = false;
		}

		if (!int.TryParse(this.steamNetwork.GetLobbyMemberData(steamID, "Skill"), out member.skill))
		{
			if (Platform.Current.AllowDebug)
			{
				Debug.LogWarning("Skill flag is invalid");
			}
			member.isValid = false;
		}

		if (!int.TryParse(this.steamNetwork.GetLobbyMemberData(steamID, "Rank"), out member.rank))
		{
			if (Platform.Current.AllowDebug)
			{
				Debug.LogWarning("Rank flag is invalid");
			}
			member.isValid = false;
		}
		
		if (!bool.TryParse(this.steamNetwork.GetLobbyMemberData(steamID, "VoiceChat"), out member.voiceChat))
		{
			if (Platform.Current.AllowDebug)
			{
				Debug.LogWarning("VoiceChat flag is invalid");
			}
			member.isValid = false;
		}

		if (Platform.Current.AllowDebug)
		{
			Debug.Log("Refresh lobby member: SteamId: " + steamID.m_SteamID + ", name: " + member.name + ", lumberId: " + member.lumberId + ", isReady: " + member.isReady + ". isValid: " + member.isValid);
		}

		return member;
	}
	
	/// <summary>
	/// Used for a single member whose data changed. It replaces the cached entry, keeps or assigns
	/// its slot, and only redraws the UI and voice-chat state when every key parsed.
	/// </summary>
	public LobbyMember RefreshAndSetLobbyMember(CSteamID steamID)
	{
		var member = this.RefreshLobbyMember(steamID);

		if (this.lobbyMembers.ContainsKey(steamID.m_SteamID))
		{
			this.lobbyMembers[steamID.m_SteamID] = member;
		}
		else
		{
			this.lobbyMembers.Add(steamID.m_SteamID, member);			
		}

		this.UpdateLobbyMemberId(this.lobbyMembers[steamID.m_SteamID]);

		if (member.isValid)
		{
			this.multiplayerScene.RefreshPlayerName(member.playerId);
			this.multiplayerScene.RefreshPlayerRank(member.playerId);
			this.multiplayerScene.RefreshPlayerSkill(member.playerId);
			multiplayerScene.SetPlayerReadyText(member.playerId, member.isReady);
			multiplayerScene.RefreshPlayerFrame(member.playerId, IsPlayerLobbyOwner(member.playerId));
			VoiceChatManager.Instance.OnVoiceChatRemoteChanged(member.steamID, member.voiceChat);
			
			multiplayerScene.UpdatePlayNowState();
		}

		return member;
	}

	public bool IsPlayerLobbyOwner(int playerId)
	{
		var lobbyOwner = LobbyOwner;
		if (lobbyOwner == null)
		{
			return false;
		}

		return lobbyOwner.playerId == playerId;
	}
	
	/// <summary>
	/// Same refresh and slot update as RefreshAndSetLobbyMember, without the voice-chat and
	/// play-now updates; the result tells the caller whether the member's data was complete.
	/// </summary>
	public bool RefreshAndValidateLobbyMember(CSteamID steamID)
	{
		var member = this.RefreshLobbyMember(steamID);
		
		if (this.lobbyMembers.ContainsKey(steamID.m_SteamID))
		{
			this.lobbyMembers[steamID.m_SteamID] = member;			
		}
		else
		{
			this.lobbyMembers.Add(steamID.m_SteamID, member);			
		}

		this.UpdateLobbyMemberId(this.lobbyMembers[steamID.m_SteamID]);

		if (member.isValid)
		{
			this.multiplayerScene.RefreshPlayerName(member.playerId);
			this.multiplayerScene.RefreshPlayerRank(member.playerId);
			this.multiplayerScene.RefreshPlayerSkill(member.playerId);
			multiplayerScene.SetPlayerReadyText(member.playerId, member.isReady);
			multiplayerScene.RefreshPlayerFrame(member.playerId, IsPlayerLobbyOwner(member.playerId));

			return true;
		}

		return false;
	}

	public bool RefreshLobbyMembers()
	{
		// The map is replaced before the lobby check, so without a lobby the caller sees an empty
		// member table and false.
		this.lobbyMembers = new Dictionary<ulong, LobbyMember>();
		if (!this.steamNetwork.IsLobbyExist)
		{
			return false;
		}

		var valid = true;
		if (Platform.Current.AllowDebug)
		{
			Debug.LogFormat("Members count: {0}", steamNetwork.GetNumLobbyMembers());
		}

		// Every Steam member is read again, registered with voice chat and given a slot. Only the
		// first occurrence of a SteamID is inserted, and the result turns false if any member's
		// data was incomplete.
		for (var i = 0; i < this.steamNetwork.GetNumLobbyMembers(); i++)
		{
			var steamID = SteamMatchmaking.GetLobbyMemberByIndex(this.steamNetwork.Lobby, i);
			var member = RefreshLobbyMember(steamID);

			if (!member.isValid)
            {
				valid = false;
            }
			
			VoiceChatManager.Instance.AddMember(steamID);

			if (!this.lobbyMembers.ContainsKey(steamID.m_SteamID))
			{
                this.lobbyMembers.Add(steamID.m_SteamID, member);
            	this.UpdateLobbyMemberId(this.lobbyMembers[steamID.m_SteamID]);

				if (member.isValid)
				{
                    this.RefreshMemberInfo(member);
				}
			}
		}

		// Dead placeholders and departed players are merged back in under their own keys, so
		// counts, broadcasts and slot lookups keep seeing those seats as filled and dead.
		foreach (var pair in this.deadMembers)
		{
			if (!lobbyMembers.ContainsKey(pair.Key))
			{
				lobbyMembers.Add(pair.Key, pair.Value);
			}
		}

		return valid;
	}

	private void RefreshMemberInfo(LobbyMember member)
	{
        this.multiplayerScene.RefreshPlayerName(member.playerId);
        this.multiplayerScene.RefreshPlayerRank(member.playerId);
        this.multiplayerScene.RefreshPlayerSkill(member.playerId);
        this.multiplayerScene.SetPlayerReadyText(member.playerId, member.isReady);
        multiplayerScene.RefreshPlayerFrame(member.playerId, IsPlayerLobbyOwner(member.playerId));
	}

	/// <summary>
	/// These counts scan the whole member map, dead entries included; ValidAliveReady is the one
	/// that leaves dead seats out, which is why CheckStartGame uses it in play-now mode.
	/// </summary>
	public int ValidLobbyMembersCount
	{
		get
		{
			var count = 0;
            foreach (var pair in this.lobbyMembers)
            {
                if (pair.Value.isValid)
                {
                    count++;
                }
            }
            return count;
		}
	}

	public int ValidNotReadyLobbyMembersCount
	{
		get
		{
			var count = 0;

			foreach (var pair in this.lobbyMembers)
			{
				if (pair.Value.ValidNotReady)
				{
					count++;
				}
			}

			return count;
		}
	}
	
	public int ValidReadyLobbyMembersCount
	{
		get
		{
			var count = 0;

			foreach (var pair in this.lobbyMembers)
			{
				if (pair.Value.ValidReady)
				{
					count++;
				}
			}

			return count;
		}
	}

	public int ValidAliveReadyLobbyMembersCount
	{
		get
		{
			var count = 0;

			foreach (var pair in this.lobbyMembers)
			{
				if (pair.Value.ValidAliveReady)
				{
					count++;
				}
			}

			return count;
		}
	}

	public bool IsMemberAlive(int playerId)
	{
		var member = this.GetLobbyMemberById(playerId);
		if (member == null)
		{
			return false;
		}
		
		return member.Alive;
	}

	public CSteamID GetLobbyByIndex(int id)
	{
		return this.steamNetwork.GetLobbyByIndex(id);
	}

	public LobbyMember GetLobbyMember(ulong steamId)
	{
		if (this.lobbyMembers.ContainsKey(steamId))
			return this.lobbyMembers[steamId];
		
		return null;
	}

	/// <summary>
	/// Resolves a slot through its SteamID. An empty slot maps to 0, which has no member, so the
	/// result is null; a slot outside 0 to MAX_PLAYERS - 1 makes the dictionary indexer throw.
	/// </summary>
	public LobbyMember GetLobbyMemberById(int playerId)
	{
		return this.GetLobbyMember(this.lobbyMemberByIds[playerId]);
	}

	public void ClearErrorVisble()
	{
		this.isErrorVisible = false;
	}
	
	private void OnNetworkTimeOut()
	{
		// isErrorVisible stays set until ClearErrorVisble, so repeated timeouts and connect
		// failures do not stack error panels or close sessions twice.
		if (this.isErrorVisible)
		{
			return;
		}
			
		if (Platform.Current.AllowDebug)
		{
			Debug.LogWarning("The connection closed unexpectedly");
		}
		
		this.CloseP2PSessionWithAllUsers();
		this.ShowErrorMessage("The connection closed unexpectedly", false);
	}

	public float RoundStartTime
	{
		get
		{
			return this.roundStartTime;
		}
	}

	private bool isErrorVisible;
	/// <summary>
	/// Per-frame driver. It animates the status dots, checks the watchdog (and stops for this frame
	/// if it fired), drains packets, keeps peers alive with pings, sends batched chops, flushes a
	/// deferred death message, runs the ready and round-end checks, and ticks the lobby timers.
	/// </summary>
	private void Update()
	{
		UpdateClientStateMsgStatus();
		
		if (CheckWatchDog())
		{
			OnNetworkTimeOut();
			return;
		}
		
		// Game packets are processed only in these states; in every other state the queue is
		// drained and only voice-chat data is used, so stale game messages are discarded rather
		// than queued.
		if (this.clientState == ClientState.Playing || this.clientState == ClientState.Connecting || this.clientState == ClientState.Connected || this.clientState == ClientState.Died || this.clientState == ClientState.WaitingForEnd || this.clientState == ClientState.RestartingConnection || this.clientState == ClientState.WaitingForReady || this.clientState == ClientState.WaitingForOponent)
		{
			this.WaitForP2PPacket();
		}
		else
		{
			this.WaitForVoiceChatPacket();
		}
		
		// While any session is open, a peer that has sent no game packet for 60 s ends the
		// connection. With no sessions the clock keeps being refreshed, so the first session
		// starts with a full 60 s.
		if (this.steamIDRemote.Count > 0)
		{
			this.SendPing();
			
			var time = Time.unscaledTime - this.lastMessageReceiveTime;
			if (time > 60f)
			{
				OnNetworkTimeOut();
				this.lastMessageReceiveTime = 0f;
			}
		}
		else
		{	
			this.lastMessageReceiveTime = Time.unscaledTime;
		}
		
		// Local hits are sent at most once per 1/60 s and only when some exist; each message
		// carries every hit buffered since the last one, and the buffers are emptied after being
		// copied into it.
		if (this.clientState == ClientState.Playing && Time.unscaledTime - this.lastPlayerUpdate > 1f / 60f && this.directions.Count > 0)
		{
			this.lastPlayerUpdate = Time.unscaledTime;
			var message = new PlayerUpdateMessage(this.directions.ToArray(), this.strengths.ToArray());
			this.directions.Clear();
			this.strengths.Clear();
			this.SendP2PPacket(message);
		}
		
		// A non-points death is recorded by LuberjackDied and sent here on the next qualifying
		// frame, after the batched update above.
		if (this.clientState == ClientState.Died || this.clientState == ClientState.Playing || this.clientState == ClientState.WaitingForEnd)
		{
			if (this.deadMsgSend)
			{
				this.SendDeathMessage(this.deadPlayerId, this.deadType);
			}
		}
		
		if (this.clientState == ClientState.WaitingForReady || this.clientState == ClientState.Died)
		{
			if (!this.isWaitingForRestart)
			{
                this.CheckPlayersReady();
			}
		}
		
		// In four-player or larger modes, during the first round, when exactly one seat is empty
		// and every present living member is ready, the Wait timer starts; OnWaitTimer then begins
		// with the empty seat filled by a dead placeholder. Example: PlayerCount 4 with three
		// members and no placeholders gives 3 == 3.
		if (this.clientState == ClientState.WaitingForOponent && this.PlayerCount >= 4 && this.currentRound == 0 && this.steamNetwork.GetNumLobbyMembers() + this.deadMembers.Count == this.PlayerCount - 1 && this.CheckIsOneMissing())
		{
			this.StartTimer(LobbyTimerType.Wait);
		}
		
		if (this.clientState == ClientState.WaitingForEnd)
		{
			this.WaitingForAllPlayerEndRound();
		}
		
		if (this.steamNetwork.IsLobbyExist)
		{
			this.timeInLobby += Time.unscaledDeltaTime;
		}
		
		if (this.steamNetwork.IsLobbyExist)
		{
            // Play-now path for the owner once it is ready: with at least two valid ready members
            // the match starts when no valid member is unready; otherwise unready members get a
            // 10-unit kick countdown, unless a kick already happened.
            if (playNow && ImServer && IsOwnerReady)
            {
                if (this.clientState == ClientState.WaitingForReady || this.clientState == ClientState.WaitingForOponent)
                {
                    if (this.ValidReadyLobbyMembersCount >= 2)
                    {
                        this.multiplayerScene.UpdatePlayNowState();

                        if (this.ValidNotReadyLobbyMembersCount == 0)
                        {
                            this.PlayersReadyInLobby();
                        }
                        else if (!wasKicked)
                        {
                            this.StartTimer(LobbyTimerType.Kick, 10);
                        }
                    }
                }
            }
			
			// Only active timers tick, and only the Kick timer's remaining time is shown on
			// screen.
			foreach (var timer in this.lobbyTimers.Values)
			{
				if (timer.isActive)
				{			
					timer.Tick();
					
					if (timer.type == LobbyTimerType.Kick)
					{
					    multiplayerScene.UpdateTimers(timer.CurrentTime());
					}
				}
			}
		}
	}

	private void WaitForVoiceChatPacket()
	{
		var netPacketSize = 0u;
		var steamId = new CSteamID();
		uint bytesRead;

		// Drains every queued packet so the queue cannot grow outside game states. Packets from
		// SteamIDs outside the member table, and failed or empty reads, are dropped, and the first
		// byte selects the message type.
		while (SteamNetworking.IsP2PPacketAvailable(out netPacketSize))
		{
			var packData = new byte[netPacketSize];
			var ret = SteamNetworking.ReadP2PPacket(packData, netPacketSize, out bytesRead, out steamId);
			var member = this.GetLobbyMember(steamId.m_SteamID);
			if (member == null)
			{
				continue;
			}
			
			var playerId = member.playerId;
			if (netPacketSize < 1 || !ret)
			{
				continue;
			}
			
			var msgId = (TimbermanNetworkMessage) packData[0];
			if (msgId == TimbermanNetworkMessage.VoiceChatData)
			{
				var message = BaseServerMessage.ReadMessage<VoiceChatDataMessage>(packData);
				VoiceChatManager.Instance.OnVoiceChatDataReceived(message);
			}
		}
	}

	private void WaitForP2PPacket()
	{
		var netPacketSize = 0u;
		var steamId = new CSteamID();
		uint bytesRead;

		// Each packet is attributed to the sender's slot through the member table; packets from
		// unknown SteamIDs are skipped before the receive clock is updated, so they do not keep
		// the connection alive.
		while (SteamNetworking.IsP2PPacketAvailable(out netPacketSize))
		{
			var packData = new byte[netPacketSize];
			var ret = SteamNetworking.ReadP2PPacket(packData, netPacketSize, out bytesRead, out steamId);
			var member = this.GetLobbyMember(steamId.m_SteamID);
			if (member == null)
			{
				continue;
			}
			
			var playerId = member.playerId;
			if (netPacketSize < 1 || !ret)
			{
				continue;
			}
			
			var msgId = (TimbermanNetworkMessage) packData[0];
			// Any packet from a known member, pings included, refreshes the 60 s receive timeout
			// in Update.
			this.lastMessageReceiveTime = Time.unscaledTime;
			
			if (msgId != TimbermanNetworkMessage.Ping && msgId != TimbermanNetworkMessage.PlayerUpdate)
			{
				if (Platform.Current.AllowDebug)
				{
					Debug.Log(string.Format("Network message {0}", msgId));
				}
			}

			if (this.clientState == ClientState.Playing || this.clientState == ClientState.Connecting || this.clientState == ClientState.Connected || this.clientState == ClientState.Died || this.clientState == ClientState.WaitingForEnd || this.clientState == ClientState.RestartingConnection || this.clientState == ClientState.WaitingForReady || this.clientState == ClientState.WaitingForOponent)
			{
				switch (msgId)
				{
					// The server treats Connect as a reply and counts it toward the start. A
					// client treats it as the server's start signal: if a round has already been
					// played it reloads the scene with the current seed, and otherwise it prepares
					// a new game and answers with Connect and a ping.
					case TimbermanNetworkMessage.Connect:
						if (this.ImServer)
						{
							this.OnNewGamePlayerConnected(steamId.m_SteamID);
						}
						else
						{
							this.multiplayerScene.HidePlayersReadyText();
							
							// needRestart is set by EndOfMatch and cleared by StartGame, so a
							// rematch after a finished match also takes the reload path.
							if (this.clientState == ClientState.Died || this.clientState == ClientState.WaitingForEnd || this.clientState == ClientState.RestartingConnection || this.needRestart)
							{			
								if (Platform.Current.AllowDebug)
								{
									Debug.Log("REC Connect -> RESTARTING!");
								}
								
								this.OnRestartGame();
								this.clientState = ClientState.RestartingScene;
								this.multiplayerScene.PrepareSceneAgain(this.currEnvId, this.currSeed, GameMode.NetworkMultiplayer);
							}
							else
							{
								if (Platform.Current.AllowDebug)
								{
									Debug.Log("REC Connect -> SEND Connect " + playerId);
								}

								this.OnNewGame();
								this.clientState = ClientState.Connected;
                                this.SendP2PPacket(steamId, new BaseServerMessage(TimbermanNetworkMessage.Connect));
								this.SendP2PPacket(new BaseServerMessage(TimbermanNetworkMessage.Ping), steamId);
							}
						}

						break;

					// Only clients act on StartGame; the server starts its own round from
					// DelayStartGame right after sending it.
					case TimbermanNetworkMessage.StartGame:
						if (!this.ImServer)
						{
							if (Platform.Current.AllowDebug)
							{
								Debug.Log("REC StartGame " + playerId);
							}
							
							this.StartNewRound();
						}
						break;

					case TimbermanNetworkMessage.PlayerUpdate:
						// Moves are applied only during play or while waiting for the round to
						// end; updates arriving in other states are dropped.
						if (this.clientState == ClientState.Playing || this.clientState == ClientState.WaitingForEnd)
						{
							var updateMessage = BaseServerMessage.ReadMessage<PlayerUpdateMessage>(packData);
							this.multiplayerScene.UpdateLumberJack(playerId, updateMessage);
						}
						break;

					case TimbermanNetworkMessage.PlayerDead:
					    if (this.clientState == ClientState.Playing || this.clientState == ClientState.WaitingForEnd)
						{
						    var diedMessage = BaseServerMessage.ReadMessage<PlayerDiedMessage>(packData);
						    // The message names the dead player by SteamID, which may differ from
						    // the sender. The sender's last buffered hits are applied to the
						    // sender's slot, then the death is applied to the named player's slot.
						    var deadMember = this.GetLobbyMember(diedMessage.steamID);
						    if (deadMember != null)
						    {
						        var deadPlayerId = deadMember.playerId;
						        if (Platform.Current.AllowDebug)
						        {
						            Debug.Log("TimbermanNetworkMessage.PlayerDead: " + diedMessage.deadType + " playerId: " + deadPlayerId + " = " + diedMessage.direction.Length);
						        }
						        this.multiplayerScene.UpdateLumberJackDied(playerId, diedMessage);

						        this.multiplayerScene.LumberjackDied(deadPlayerId, diedMessage.deadType);
						        this.OnLumberjackDied(deadPlayerId, diedMessage.deadType);
						    }
						}
						break;
						
					case TimbermanNetworkMessage.VoiceChatData:
						var voiceChatMessage = BaseServerMessage.ReadMessage<VoiceChatDataMessage>(packData);
						VoiceChatManager.Instance.OnVoiceChatDataReceived(voiceChatMessage);
						break;
				}
			}
		}
	}
	
	private float nextPingTime;
	/// <summary>
	/// Pings are unreliable and sent to every other entry in the member map at most once every 2 s;
	/// receiving them keeps each peer's receive timeout from firing.
	/// </summary>
	protected void SendPing()
	{
		if (Time.unscaledTime > this.nextPingTime)
		{
			SendP2PPacketUnreliable(new BaseServerMessage(TimbermanNetworkMessage.Ping));
			this.nextPingTime = Time.unscaledTime + 2f;
		}
	}

	/// <summary>
	/// Shared by server and clients to begin a round. It stops lobby timers, clears the restart
	/// guard and stripe tracking, marks dead seats as dead in the engine, clears readiness and
	/// moves to WarmUp before the scene plays the round.
	/// </summary>
	private void StartNewRound()
	{
		GameEngine.Instance.CheckTimberHookUnlock();
		
		this.StopAllTimers();
        this.isWaitingForRestart = false;
        this.wasMin = false;
        
		GameEngine.Instance.ResetPlayersDeads();
		foreach (var member in this.lobbyMembers.Values)
		{
			if (member.isDead)
			{
				GameEngine.Instance.KillPlayer(member.playerId);	
			}
			else if (member.lumberId < 0)
			{
				member.lumberId = 0;
				this.multiplayerScene.SetUpLumberJack(member.lumberId, member.playerId, false, false);
				if (member.playerId == 0)
				{
					this.multiplayerScene.SetTimberToBack();
				}
			}
		}

		this.ResetReadyForAllMembers();

		this.clientState = ClientState.WarmUp;
		GameEngine.Instance.DismissPanel(PanelId.GrayPanel);
		this.CheckLumbersRIPs();
		
		// Only the first round of a match bumps the play count and records the rank. In two-player
		// mode it also saves the lobby owner as prevOpponent for FindLobby; a failed parse only
		// logs.
		if (this.currentRound == 0)
		{
			GameEngine.Instance.IncreaseTimberPlayCount(GameEngine.Instance.CurrentLumber);
			
			GameEngine.Instance.endMuliplayerPanel.lastRankValue = GameEngine.Instance.LastRank;

		    if (!GameEngine.Instance.IsMultiForFour)
		    {
				if (!ulong.TryParse(this.steamNetwork.GetLobbyData("SteamID"), out this.prevOpponent))
				{
					if (Platform.Current.AllowDebug)
					{
						Debug.Log("Failed on parse Lobby SteamID!");
					}
				}
            }
		}
		
		// Incremented before the scene plays the round, so round-dependent checks elsewhere see 1
		// during the first round.
		this.currentRound++;
		this.multiplayerScene.PlayNextRound();
	}
	
	public void StartGame()
	{
		this.needRestart = false;
		// Only the local lumberjack gets input and a collider; remote ones are driven by network
		// updates.
		this.multiplayerScene.SetInputAllowed(PlayerId.One, true);
		this.multiplayerScene.SetLumberjackCollider(0, true);
		for (var i = 1; i < this.PlayerCount; i++)
		{
			this.multiplayerScene.SetLumberjackCollider(i, false);
		}
		
		this.clientState = ClientState.Playing;
		// Resetting the update clock means the first batched hit waits one interval; the ping is
		// pushed 1 s ahead and the round start time is recorded for RoundStartTime.
		this.lastPlayerUpdate = Time.unscaledTime;
		this.nextPingTime = Time.unscaledTime + 1f;
		this.roundStartTime = Time.unscaledTime;
		this.ResetReadyForAllMembers();
		GameEngine.Instance.StartNewMultiplayerGame();
		
		var lumberIds = new List<int>();
		foreach (var member in this.lobbyMembers.Values)
		{
			lumberIds.Add(member.lumberId);
		}
		
		GameEngine.Instance.CheckAngelVsDevilAchievement(lumberIds);
		this.multiplayerScene.StripeManager.UpdateStripes(false);
	}
	
	private void CheckLumbersRIPs()
	{
		// Any slot whose lumberjack is still shown as dead from the last round is set up again if
		// its member is alive.
		for (int i = 0; i < this.PlayerCount; i++)
		{
			if (this.multiplayerScene.GetTreeManager(i) != null && this.multiplayerScene.GetTreeManager(i).IsLumberjackRip())
			{
				var opp = this.GetLobbyMemberById(i);
				
				if (opp != null && !opp.isDead)
				{
					this.multiplayerScene.SetUpLumberJack(opp.lumberId, i, false, false);
				}
			}
		}
	}

	public void UpdateMyScores(int myScore, bool iWin)
	{
		this.myScoresStreak.Add(myScore);
		this.myWinLoseStreak.Add(iWin);
	}
	
	public void GameEnded()
	{
		// Only living, valid members have their avatars checked for refresh; dead seats are left
		// as they are.
		this.multiplayerScene.ShowPlayersReadyText();
		foreach (var member in this.lobbyMembers.Values)
		{
			if (!member.isDead && member.isValid)
			{
				multiplayerScene.CheckAvatarsToRefresh(member.playerId);
			}
		}
	}

	public void UpdateRankAndSkill()
	{
		// Publishes the new skill and rank so opponents read them through member data, mirrors
		// them into the cached local member and redraws slot 0.
		if (this.steamNetwork.IsLobbyExist)
		{
			var skill = GameEngine.Instance.UpdatePlayerSkill();
			var rank = GameEngine.Instance.LastRank;
			this.steamNetwork.SetLobbyMemberData("Skill", skill.ToString());
			this.steamNetwork.SetLobbyMemberData("Rank", rank.ToString());
			
			var my = this.GetLobbyMemberById(0);
			if (my != null)
			{
				my.skill = skill;
				my.rank = rank;
			}
			
			this.multiplayerScene.RefreshPlayerRank(0);
			this.multiplayerScene.RefreshPlayerSkill(0);
		}
	}

	public void UpdateBestScore()
	{
		if (this.steamNetwork.IsLobbyExist)
		{
			var best = GameEngine.Instance.BestPointsMulti;
			this.steamNetwork.SetLobbyMemberData("Best", best.ToString());
			
			var my = this.GetLobbyMemberById(0);
			if (my != null)
			{
				my.bestScore = best;
			}
		}
	}

	/// <summary>
	/// Clears per-match counters only; Reset calls this after clearing all lobby-level state as
	/// well.
	/// </summary>
	private void ResetWins()
	{
        this.currentRound = 0;
        this.playerWins = new int[MAX_PLAYERS];
		this.myScoresStreak.Clear();
		this.myWinLoseStreak.Clear();
		GameEngine.Instance.ResetPoints();
	}

	public void Reset()
	{
		GameEngine.Instance.ResetPlayersDeads();
        this.wasKicked = false;
		this.notFoundGame = false;
		this.clientState = ClientState.None;
		this.lobbyMembers = new Dictionary<ulong, LobbyMember>();
		this.isPrivateLobby = false;
		this.CloseP2PSessionWithAllUsers();
		this.deadPlayerId = -1;
		this.deadMsgSend = false;
		this.needRestart = false;
        this.isWaitingForRestart = false;
        this.wasMin = false;
		this.connectedPlayers.Clear();
		
		this.myWinLoseStreak.Clear();
		this.myScoresStreak.Clear();

		this.ResetWins();
	}
	
	public void JoinLobbyFromSingleplayer(CSteamID lobby)
	{
		GameEngine.Instance.wasSinglelMultiplayer = true;
		// Marks the entry as coming from the single-player panel, which changes how MemberLeft and
		// a failed entry in OnLobbyEnter respond.
		this.clientState = ClientState.EnteringLobby;
		this.StopAllPresentationCoroutines();
		this.steamNetwork.JoinLobby(lobby);
	}

	public void CreateLobby()
	{
		this.StopAllPresentationCoroutines();
		// The state is set before the request, because LobbyEnter reads it to tell a public lobby
		// from a private one and the setter arms the 10 s creation watchdog.
		this.clientState = ClientState.CreatingLobby;
		this.steamNetwork.CreateLobby(ELobbyType.k_ELobbyTypePublic);
	}
	
	public void CreatePrivateLobby()
	{
		this.clientState = ClientState.CreatingPrivateLobby;
		this.steamNetwork.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly);
	}

	/// <summary>
	/// The three searches add a skill filter near the local LastSkill and the default distance
	/// filter, then request the list; they differ only in the routing flags that OnLobbyMatchList
	/// reads.
	/// </summary>
	public void SearchGameInSingle()
	{
		this.joinLobbyFromSingle = true;
		this.joinLobbyNow = true;
		this.steamNetwork.AddRequestLobbyListNearValueFilter("Skill", GameEngine.Instance.LastSkill);
		this.steamNetwork.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterDefault);
		this.steamNetwork.RequestLobbyList();
	}
	
	public void SearchGame()
	{
		this.joinLobbyFromSingle = false;
		this.joinLobbyNow = false;
		GameEngine.Instance.wasSinglelMultiplayer = false;
		GameEngine.Instance.multiForFourFromSingle = false;
		this.steamNetwork.AddRequestLobbyListNearValueFilter("Skill", GameEngine.Instance.LastSkill);
		this.steamNetwork.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterDefault);		
		this.steamNetwork.RequestLobbyList();
	}
	
	public void SearchGameNow()
	{
		this.joinLobbyFromSingle = false;
		this.joinLobbyNow = true;
		GameEngine.Instance.wasSinglelMultiplayer = false;
		GameEngine.Instance.multiForFourFromSingle = false;
		// Only the immediate search enters SearchingLobby, which shows the searching text and arms
		// a 10 s watchdog.
		this.clientState = ClientState.SearchingLobby;
		this.steamNetwork.AddRequestLobbyListNearValueFilter("Skill", GameEngine.Instance.LastSkill);
		this.steamNetwork.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterDefault);		
		this.steamNetwork.RequestLobbyList();
	}

	/// <summary>
	/// Switches the engine to network mode with multiplayer gravity before the join request, so the
	/// scene is configured by the time LobbyEnter prepares it.
	/// </summary>
	private void JoinLobby(CSteamID lobby)
	{
		this.StopAllPresentationCoroutines();
        GameEngine.Instance.ResetSinglePlayerVariables();
        GameEngine.Instance.mode = GameMode.NetworkMultiplayer;
		UnityEngine.Physics.gravity = GameEngine.Instance.multiplayerGravity;
		
		this.clientState = ClientState.EnteringLobby;
		this.steamNetwork.JoinLobby(lobby);
	}
	
	private void OnLeaveLobby()
	{
		this.lobbyMembers.Clear();
		this.deadMembers.Clear();
		this.connectedPlayers.Clear();

		this.StopAllTimers();
		this.StopAllPresentationCoroutines();
		this.StopAllCoroutines();

		this.CloseP2PSessionWithAllUsers();
		this.clientState = ClientState.LeavingLobby;
        this.playNow = false;
        this.multiplayerScene.PrepareScene(-1, -1, false, GameMode.SinglePlayer);
	}

	public void LeaveLobby()
	{
		// Local state is torn down before the Steam lobby is left, then the shop's lumberjack
		// choice is restored.
		this.StopAllTimers();		
		this.OnLeaveLobby();
		this.steamNetwork.LeaveLobby();
		GameEngine.Instance.shops[0].RestoreTimber();
	}

	public void InviteFriend()
	{
		this.StopAllTimers();	
		this.steamNetwork.InviteFriendToLobby();
	}

	public Texture2D GetPlayerAvatar(int playerId)
	{
		return this.steamNetwork.GetLobbyMemberAvatar(this.GetLobbyMemberById(playerId));
	}

	public int GetPlayerSkill(int playerId)
	{
		// Slot 0 reads the local values; other slots read the cached member data and return -1 for
		// an empty slot.
		if (playerId == 0)
		{
			return GameEngine.Instance.UpdatePlayerSkill();
		}
		
		var member = this.GetLobbyMemberById(playerId);
		return member == null ? -1 : member.skill;
	}

	public int GetPlayerRank(int playerId)
	{
		if (playerId == 0)
		{
			return GameEngine.Instance.LastRank;
		}
		
		var member = this.GetLobbyMemberById(playerId);
		return member == null ? -1 : member.rank;
	}
	
	public string GetPlayerName(int playerId)
	{
		if (playerId == 0)
		{
			return GetLocalPlayerName();
		}

		var member = this.GetLobbyMemberById(playerId);
		// An empty slot has no name and is shown as three question marks.
		return member == null ? "???" : member.name;
	}

	public ulong GetPlayerSteamID(int playerId)
	{
		// Returns 0 for an empty slot.
		return this.lobbyMemberByIds[playerId];
	}

	private void ShowErrorMessage(string msg, bool onCenter)
	{
		// With a lobby, it leaves it, stops the watchdog and shows the message, setting
		// isErrorVisible. Without a lobby the message panel's OK action runs instead.
		if (this.steamNetwork.IsLobbyExist)
		{
			this.steamNetwork.LeaveLobby();
			this.StopAllTimers();
			this.clientState = ClientState.LeavingLobby;
			this.DisableWatchDog();
			this.isErrorVisible = true;
			this.multiplayerScene.ShowMessagePanel(msg, onCenter);
		}
		else
		{
			this.multiplayerScene.MessagePanelOK();
		}
	}

	private IEnumerator GameNotFoundDelay()
	{
        // Blocks input and shows a one-second notice, then creates a new lobby; the notFoundGame
        // flag hides the dots while the notice is up.
        notFoundGame = true;        
        UIManager.instance.blockInputHard = true;
        multiplayerScene.ChangeStatusMsg("Game not found!\n Lobby will be created!", true);
        yield return new WaitForSeconds(1f);
        
        notFoundGame = false;
		this.CreateLobby();
	}

	public void ConnectionFailed()
	{
		this.LeaveLobby();
	}

	public void EndOfMatch(bool iWin)
	{
		// Unlock rule worked through: a win with at least three recorded rounds whose first two
		// entries were losses. For example, streak [false, false, true] at the final win unlocks.
		if (iWin && this.myWinLoseStreak.Count >= 3 && !this.myWinLoseStreak[0] && !this.myWinLoseStreak[1])
		{
			GameEngine.Instance.UnlockKrugger();
		}

		// Counts every recorded score of at least 100 anywhere in the match; three or more unlock
		// in modes with four or more players.
		if (PlayerCount >= 4)
		{
			var highestScoreInRowCount = 0;
			for (var i = 0; i < this.myScoresStreak.Count; i++)
			{
				if (this.myScoresStreak[i] >= 100)
				{
					highestScoreInRowCount++;
				}
			}

			if (highestScoreInRowCount >= 3)
			{
				GameEngine.Instance.UnlockZombie();
			}
		}

        this.ResetWins();
        this.needRestart = true;

		// Dead placeholders free their slots and are dropped, so the next match counts seats from
		// the live member list again.
		foreach (var member in this.deadMembers.Values)
		{
			this.ClearLobbyMember(member.playerId);
			this.multiplayerScene.SetPlayerReadyText(member.playerId, false);
			member.isReady = false;
		}

		this.connectedPlayers.Clear();
		this.deadMembers.Clear();
		this.RefreshLobbyMembers();
		
		// The owner reopens the lobby to searches and republishes data, keeping the current seed
		// and environment.
		if (this.steamNetwork.IamLobbyOwner)
		{
			this.OpenLobby();
			this.UpdateLobbyData(false);
		}
    }

	/// <summary>
	/// Starts the introduction for every valid, living remote member that has not had one in this
	/// lobby.
	/// </summary>
	public void OnRematchYes()
	{		
		foreach (var member in this.lobbyMembers.Values)
		{
			if (!member.isValid || member.steamID.m_SteamID == this.steamNetwork.GetSteamID() || member.isDead)
			{
				continue;
			}

			if (!this.presentetedPlayers.Contains(member.steamID.m_SteamID))
			{
				this.StartPresentation(member.steamID.m_SteamID);
			}
		}
	}
	
	public void IncreaseWins()
	{
		// In multi-player modes the reference opponent is the one with the highest skill above 0;
		// if none is above 0, the SteamID passed is 0 and the difference uses 0. Two-player mode
		// compares slot 0 with slot 1.
		if (GameEngine.Instance.IsMultiForFour)
		{
			ulong opponentSteamId = 0;
			var lastMaxSkill = 0;
			
			foreach (var member in this.lobbyMembers.Values)
			{
				if (member.steamID.m_SteamID == this.steamNetwork.GetSteamID())
				{
					continue;
				}
					
				if (member.skill > lastMaxSkill)
				{
					lastMaxSkill = member.skill;
					opponentSteamId = member.steamID.m_SteamID;
				}
			}

			if (Platform.Current.AllowDebug)
			{
				Debug.Log("IncreaseWins: " + (GameEngine.Instance.LastSkill - lastMaxSkill));
			}
			GameEngine.Instance.IncreaseMultiWins(opponentSteamId, GameEngine.Instance.LastSkill - lastMaxSkill);
		}
		else
		{
            var my = this.GetLobbyMemberById(0);
            var opp = this.GetLobbyMemberById(1);
            if (my != null && opp != null)
            {
                if (Platform.Current.AllowDebug)
                {
                    Debug.Log("IncreaseWins: " + (my.skill - opp.skill));
                }
                GameEngine.Instance.IncreaseMultiWins(opp.steamID.m_SteamID, my.skill - opp.skill);
            }
		}
	}

	private void OnApplicationQuit()
	{
		// Sessions are closed on quit, and quitting mid-round clears the win streaks; exceptions
		// from that clearing are swallowed.
		if (this.steamNetwork.IsLobbyExist)
		{
			this.CloseP2PSessionWithAllUsers();
		}

		if (this.clientState == ClientState.Playing)
		{
			try 
			{
				MultiplayerScene.ClearMatchWinCountInRow();
				MultiplayerScene.ClearRoundWinCountInRow();
			}
			catch
			{
			}
		}
	}
	
	private bool playNow;
	public bool PlayNow
	{
		get
		{
			return this.playNow;
		}
	}

	public void ChangeReadyState(bool state)
	{
		if (Platform.Current.AllowDebug)
		{
			Debug.LogFormat(this, "ChangeReadyState: {0}", state);
		}
		
		if (state)
		{
			SetReady();
		}
		else
		{
			ResetReady();
		}
	}

	public void SetReady()
	{
		// Publishes readiness so the other peers see it through member data, mirrors it locally
		// and, in two-player mode, stops the kick countdown.
		this.steamNetwork.SetLobbyMemberData("isReady", true.ToString());
		var member = this.GetLobbyMemberById(0);
		if (member != null)
		{
			member.isReady = true;
		}
		
		if (this.PlayerCount == 2)
		{
			StopTimer(LobbyTimerType.Kick);
		}
		
		multiplayerScene.SetPlayerReadyText(0, true);
	}
	
	public void ResetReady()
	{
		this.steamNetwork.SetLobbyMemberData("isReady", false.ToString());
		var member = this.GetLobbyMemberById(0);
		if (member != null)
		{
			member.isReady = false;
		}
		
		multiplayerScene.SetPlayerReadyText(0, false);
	}
	
	/// <summary>
	/// Clears readiness between rounds: the local published flag, the cached flags of living
	/// members and play-now, which only the owner republishes. Dead seats keep their ready flag so
	/// they never block a start.
	/// </summary>
	public void ResetReadyForAllMembers()
	{
		this.playNow = false;
		if (this.ImServer)
		{
			this.steamNetwork.SetLobbyData("PlayNow", this.playNow.ToString());
		}
		this.steamNetwork.SetLobbyMemberData("isReady", false.ToString());

		foreach (var member in this.lobbyMembers.Values)
		{
			if (member.isDead)
			{
				continue;
			}
			multiplayerScene.SetPlayerReadyText(member.playerId, false);
			member.isReady = false;
		}
	}

	public void SetPlayNow(bool now)
	{
		// Only the owner calls this on entry and leave paths, but every caller writes the PlayNow
		// key; clients pick the value up in OnLobbyDataUpdate.
		this.playNow = now;
		this.steamNetwork.SetLobbyData("PlayNow", playNow.ToString());
		multiplayerScene.UpdatePlayNowState();
	}
	
	public void ToggleReady(bool checkOther = true)
	{
		// Leaving is the fallback whenever the local player is alone or no lobby exists.
		if (this.steamNetwork.IsLobbyExist && this.steamNetwork.GetNumLobbyMembers() > 1)
		{		
			if (!this.AreAllPlayersReady() || !checkOther)
            {
                multiplayerScene.ChangeStatusMsg("Waiting for ready.");
            }
		}
		else
		{
			this.LeaveLobby();
		}
	}
	
	public void CheckPlayersReadyState()
	{
		if (this.steamNetwork.IsLobbyExist && !this.AreAllPlayersReady())
		{
			if (this.steamNetwork.GetNumLobbyMembers() + this.deadMembers.Count < this.PlayerCount)
            {
                multiplayerScene.ChangeStatusMsg("Waiting for opponents.");
            }
            else
            {
                multiplayerScene.ChangeStatusMsg("Waiting for ready.");
            }
			
			GameEngine.Instance.BringInPanel(PanelId.LobbyPanel);
		}
		else
		{
			multiplayerScene.ChangeStatusMsg("Connecting.");
		}
	}

	public LobbyMember LobbyOwner
	{
		get
		{
			// Resolves the Steam lobby owner to its cached member, which is null until the member
			// table contains the owner.
			var ownerSteamID = SteamMatchmaking.GetLobbyOwner(this.steamNetwork.Lobby);
			return GetLobbyMember(ownerSteamID.m_SteamID);
		}
	}
	
	private bool CheckAnyMemberIsReady(bool for4PlayersOrMore)
	{
		// In two-player mode a ready member counts only once every seat is filled, by live players
		// or dead placeholders.
		if (!for4PlayersOrMore && (this.steamNetwork.GetNumLobbyMembers() + this.deadMembers.Count < this.PlayerCount))
		{
			return false;
		}

		var lobbyOwner = LobbyOwner;
		foreach (var pair in lobbyMembers)
		{
			if (pair.Value.ValidAliveReady)
			{
				// In the first round the owner's own readiness does not count, and a non-owner's
				// readiness counts only once the owner is ready; the loop stops at the first such
				// member if the owner is not ready. In later rounds any valid, living, ready
				// member counts.
				if (this.currentRound == 0)
				{
					if (pair.Value == LobbyOwner)
					{
						continue;
					}

					if (lobbyOwner == null || !lobbyOwner.isReady)
					{
						break;
					}
				}
				
				return true;
			}
		}
		
		return false;
	}

	private bool CheckIsOneMissing()
	{
		var isOne = true;
		
		foreach (var member in this.lobbyMembers.Values)
		{
			if (!member.isReady && !member.isDead)
			{
				isOne = false;
				break;
			}
		}
		
		return isOne;
	}

	private bool CheckPlayersReady()
	{
		// In two-player mode a lone ready player starts the kick countdown, 15 units in the first
		// round and 10 afterwards. Larger modes start a 10-unit countdown when some but not all
		// players are ready. Either way, the match starts as soon as everyone is ready.
		if (this.PlayerCount == 2)
		{
			if (!this.wasKicked && this.CheckAnyMemberIsReady(false))
			{
				if (this.currentRound == 0)
				{
					this.StartTimer(LobbyTimerType.Kick, 15);
				}
				else
				{
					this.StartTimer(LobbyTimerType.Kick, 10);
				}
			}
		}
		else
		{
			if (this.CheckAnyMemberIsReady(true))
			{
				if (!this.AreAllPlayersReady())
                {
                    this.StartTimer(LobbyTimerType.Kick, 10);
                }
			}
		}

		var ready = this.AreAllPlayersReady();
		if (ready)
        {
            this.PlayersReadyInLobby();
            return true;
        }
		
		return false;
	}

	private bool AreAllPlayersReady()
	{
        // Returns false early when play-now is off and the lobby plus dead placeholders is still
        // short of PlayerCount. After that, any living member that is not ready makes the result
        // false.
        if (!playNow && steamNetwork.GetNumLobbyMembers() + deadMembers.Count < PlayerCount || playNow && ValidReadyLobbyMembersCount >= 2 && ValidNotReadyLobbyMembersCount == 0)
		{
			return false;
		}
		
		var allPlayersReady = true;
		foreach (var member in this.lobbyMembers.Values)
		{
			if (!member.isReady && !member.isDead)
			{
				allPlayersReady = false;
				break;
			}
		}

		if (allPlayersReady && Platform.Current.AllowDebug)
		{
			Debug.LogFormat("AreAllPlayersReady: {0}, playNow {1}", allPlayersReady, playNow);
		}
		
		return allPlayersReady;
	}

	private void PlayersReadyInLobby()
	{
		this.StopAllTimers();
		
		// Any match past its first round, or a rematch, goes through the restart path; only a
		// fresh match uses the first-start handshake below.
		if (this.currentRound > 0 || this.needRestart)
		{
			this.OnRestartGame();
		}
		else
		{
			if (Platform.Current.AllowDebug)
			{
				Debug.Log("===> PLAYERS READY IN LOBBY");
			}

			multiplayerScene.HidePlayersReadyText();
			
			// The server prepares the game, closes the lobby and broadcasts Connect; a waiting
			// client only switches to Connecting and hides the lobby panel until the server's
			// Connect arrives.
			if (this.ImServer)
			{
				this.OnNewGame();		
				this.clientState = ClientState.Connecting;
				this.connectedPlayers.Clear();
				if (Platform.Current.AllowDebug)
				{
					Debug.Log("SEND CONNECT!");
				}
				this.SendP2PPacket(new BaseServerMessage(TimbermanNetworkMessage.Connect));
			}
			else if (this.clientState == ClientState.WaitingForReady || this.clientState == ClientState.WaitingForOponent)
			{
				if (Platform.Current.AllowDebug)
				{
					Debug.Log("WAITING FOR NEW GAME!");
				}

				this.clientState = ClientState.Connecting;		
				GameEngine.Instance.DismissPanel(PanelId.LobbyPanel);
			}
		}
	}
	
	private void OnRestartGame()
	{	
		// Runs at most once per round for clients, while the server may run it again. The server
		// reloads the scene with the current seed at once; a client waits for the server's
		// Connect, which triggers its own reload.
		if (this.isWaitingForRestart)
		{
			if (!this.ImServer)
				return;
		}
		else
        {
            this.isWaitingForRestart = true;
        }

        this.StopAllTimers();
		this.CheckLobbyMembersCount();
		
		// The receive clock is refreshed so the pause during the reload is not counted toward the
		// 60 s timeout.
		this.lastMessageReceiveTime = Time.unscaledTime;
		UIManager.instance.blockInputHard = true;
		GameEngine.Instance.DismissPanel(PanelId.LobbyPanel);
		this.multiplayerScene.HidePlayersReadyText();
		this.deadPlayerId = -1;
		this.deadMsgSend = false;
		this.directions = new List<byte>();
		this.strengths = new List<byte>();

		if (this.ImServer)
		{
			if (Platform.Current.AllowDebug)
			{
				Debug.Log("RESTARTING!");
			}
			
			this.clientState = ClientState.RestartingScene;
			this.multiplayerScene.PrepareSceneAgain(this.currEnvId, this.currSeed, GameMode.NetworkMultiplayer);
		}
		else
		{
			if (Platform.Current.AllowDebug)
			{
				Debug.Log("WAITING FOR RESTART!");
			}
			multiplayerScene.ChangeStatusMsg("Connecting.", true);
		}
	}
	
	/// <summary>
	/// First-match preparation on both sides. It forces the local player ready, fills empty seats
	/// with placeholders, resets the hit buffers and pointers and hands every tree manager this
	/// object; the server also makes the lobby private.
	/// </summary>
	private void OnNewGame()
	{
		if (Platform.Current.AllowDebug)
		{
			Debug.Log("NEW GAME!");
		}

		this.ForcePlayerReady();
		
		this.CheckLobbyMembersCount();
		this.StopAllTimers();
		
		this.lastMessageReceiveTime = Time.unscaledTime;
		UIManager.instance.blockInputHard = true;
		GameEngine.Instance.DismissPanel(PanelId.LobbyPanel);
		this.multiplayerScene.HidePlayersReadyText();
		this.deadPlayerId = -1;
		this.deadMsgSend = false;
		this.directions = new List<byte>();
		this.strengths = new List<byte>();

		for (var playerId = 0; playerId < this.PlayerCount; playerId++)
		{
			var tree = this.multiplayerScene.GetTreeManager(playerId);
			if (tree != null)
			{
				tree.networkClient = this;
			}
		}

		if (this.ImServer)
		{
			this.CloseLobby();
		}
	}

	private void OnNewGamePlayerConnected(ulong steamId)
	{
		// Duplicates from repeated Connect messages are ignored, so each peer is counted once.
		if (!this.connectedPlayers.Contains(steamId))
		{
			this.connectedPlayers.Add(steamId);
		}

		if (Platform.Current.AllowDebug)
		{
			Debug.Log("REC Connect -> CHECK PLAYERS CONNECTED!: " + this.connectedPlayers.Count + " = " + steamId);
		}
		this.CheckStartGame();
	}

	private void CheckStartGame()
	{
		// Start rule, worked through. Without play-now, the server plus the connected peers must
		// equal PlayerCount minus dead seats: with 4 players, 1 dead seat and 2 replies, 3 == 3.
		// With play-now, the replies plus one must equal the valid, living, ready members.
		if (!playNow && PlayerCount - deadMembers.Count == connectedPlayers.Count + 1 || playNow && ValidAliveReadyLobbyMembersCount == connectedPlayers.Count + 1)
        {
            // Started by name so that MemberLeftFromTimbermill can cancel it with
            // StopCoroutine("DelayStartGame").
            StartCoroutine("DelayStartGame");
        }
	}

	private IEnumerator DelayStartGame()
	{
		if (Platform.Current.AllowDebug)
		{
			Debug.Log("DelayStartGame");
		}

		// Waits 0.2 s in four-player or larger modes and 0.1 s otherwise, five times longer in the
		// first round (1.0 s or 0.5 s). It then sends StartGame and begins its own round 0.05 s
		// later.
		var delayTime = 0f;
		if (this.PlayerCount >= 4)
		{
			delayTime = 0.2f;
		}
		else
		{
			delayTime = 0.1f;
		}
		
		if (this.currentRound == 0)
		{
			delayTime = delayTime * 5f;
		}
		
		yield return new WaitForSeconds(delayTime);
		
		this.clientState = ClientState.Connected;
		this.SendP2PPacket(new BaseServerMessage(TimbermanNetworkMessage.StartGame));
		yield return new WaitForSeconds(0.05f);
		this.StartNewRound();
	}

	private void UpdateLobbyMemberData()
	{
		// Default member data published on entry: not ready and lumberId -1, which StartNewRound
		// and OnOpponentDataReceived treat as no lumberjack chosen.
		this.steamNetwork.SetLobbyMemberData("Name", SteamFriends.GetPersonaName());
		this.steamNetwork.SetLobbyMemberData("isReady", false.ToString());
		this.steamNetwork.SetLobbyMemberData("lumberId", "-1");
        this.steamNetwork.SetLobbyMemberData("Best", GameEngine.Instance.BestPointsMulti.ToString());
        this.steamNetwork.SetLobbyMemberData("Skill", GameEngine.Instance.UpdatePlayerSkill().ToString());
		this.steamNetwork.SetLobbyMemberData("Rank", GameEngine.Instance.LastRank.ToString());
		this.steamNetwork.SetLobbyMemberData("VoiceChat", GameEngine.Instance.VoiceChatEnabled.ToString());
	}
	
	private void RandomNewSeed()
	{
		// Tick count modulo int.MaxValue keeps the seed non-negative. Writing Seed and EnvId to
		// lobby data lets clients pick them up in OnLobbyDataUpdate before the next reload.
		var seed = (int) (System.DateTime.Now.Ticks % int.MaxValue);
		var envId = GameEngine.Instance.RandomizeEnvironmentIndex(-1, true);

		this.steamNetwork.SetLobbyData("EnvId", envId.ToString());
		this.steamNetwork.SetLobbyData("Seed", seed.ToString());

		this.currSeed = seed;
		this.currEnvId = envId;
	}

	private void CloseLobby()
	{
		if (this.steamNetwork.IsLobbyExist)
		{
			if (Platform.Current.AllowDebug)
			{
				Debug.Log("CLOSE LOBBY!");
			}
			
			// Making the lobby private during a match removes it from lobby list results, so
			// searchers cannot join mid-game.
			SteamMatchmaking.SetLobbyType(this.steamNetwork.Lobby, ELobbyType.k_ELobbyTypePrivate);
		}
	}

	private void OpenLobby()
	{
		if (this.steamNetwork.IsLobbyExist)
		{
			if (Platform.Current.AllowDebug)
			{
				Debug.Log("OPEN LOBBY!");
			}
			
			// Restores the type chosen when the lobby was created, friends-only or public.
			if (this.isPrivateLobby)
			{
				SteamMatchmaking.SetLobbyType(this.steamNetwork.Lobby, ELobbyType.k_ELobbyTypeFriendsOnly);
			}
			else
			{
				SteamMatchmaking.SetLobbyType(this.steamNetwork.Lobby, ELobbyType.k_ELobbyTypePublic);
			}
		}
	}

	/// <summary>
	/// Publishes everything searchers and joiners read: Skill for the near-value filter, Rank, the
	/// owner SteamID for FindLobby, the scene seed and environment, PlayNow and the Version tag.
	/// With randomNewSeed false the current seed and environment are republished as they are.
	/// </summary>
	private void UpdateLobbyData(bool randomNewSeed = true)
	{
		var seed = this.currSeed;
		var envId = this.currEnvId;

		if (randomNewSeed)
		{
			seed = (int) (System.DateTime.Now.Ticks % int.MaxValue);
			envId = GameEngine.Instance.RandomizeEnvironmentIndex(-1, true);
		}
		
		this.steamNetwork.SetLobbyData("Skill", GameEngine.Instance.UpdatePlayerSkill(true).ToString());
		this.steamNetwork.SetLobbyData("Rank", GameEngine.Instance.LastRank.ToString());
		this.steamNetwork.SetLobbyData("SteamID", this.steamNetwork.GetSteamID().ToString());
		this.steamNetwork.SetLobbyData("EnvId", envId.ToString());
		this.steamNetwork.SetLobbyData("Seed", seed.ToString());
		this.steamNetwork.SetLobbyData("PlayNow", this.playNow.ToString());
		
		// The tag depends on both PlayerCount and the developer flag, and only lobbies with an
		// equal tag are matched by FindLobby.
		if (LaunchOptions.Instance.developer)
		{
			switch (this.PlayerCount)
			{
				case 8:
					this.steamNetwork.SetLobbyData("Version", For8_TimbermillDeveloperVersion);
					break;
				
				case 4:
					this.steamNetwork.SetLobbyData("Version", TimbermillDeveloperVersion);
					break;

				default:
					this.steamNetwork.SetLobbyData("Version", NetworkDeveloperVersion);
					break;
			}
		}
		else
		{
			switch (this.PlayerCount)
			{
				case 8:
					this.steamNetwork.SetLobbyData("Version", For8_TimbermillReleaseVersion);
					break;
				
				case 4:
					this.steamNetwork.SetLobbyData("Version", TimbermillReleaseVersion);
					break;

				default:
					this.steamNetwork.SetLobbyData("Version", NetworkReleaseVersion);
					break;
			}
		}

		this.currSeed = seed;
		this.currEnvId = envId;
	}

	private void ResetAvatarPanels()
	{
		// Four-player mode resets slots 1 to 3, the eight-player network mode also resets 4 to 7,
		// and two-player mode resets only slot 1.
		if (GameEngine.Instance.IsMultiForFour)
		{
			this.multiplayerScene.ResetPlayerAvatarPanel(1);
			this.multiplayerScene.ResetPlayerAvatarPanel(2);
			this.multiplayerScene.ResetPlayerAvatarPanel(3);
			
			if (GameEngine.Instance.mode == GameMode.NetworkMultiplayer && GameEngine.TimbermillMode == TimbermillGameMode.EightPlayers)
			{
				this.multiplayerScene.ResetPlayerAvatarPanel(4);
				this.multiplayerScene.ResetPlayerAvatarPanel(5);
				this.multiplayerScene.ResetPlayerAvatarPanel(6);
				this.multiplayerScene.ResetPlayerAvatarPanel(7);
			}
		}
		else
		{
			this.multiplayerScene.ResetPlayerAvatarPanel(1);
		}
	}

	private void LobbyEnter()
	{
		// The local mode follows the lobby's tag: a two-player tag switches a four- or
		// eight-player client to two-player mode, and the other tags switch to four or eight
		// players. A matching mode is left as it is.
		var version = this.steamNetwork.GetLobbyData("Version");

		if (version == NetworkReleaseVersion || version == NetworkDeveloperVersion)
		{
			if (this.PlayerCount == 4 || this.PlayerCount == 8)
			{
				GameEngine.Instance.SetMultiForFour(false);
				GameEngine.TimbermillMode = TimbermillGameMode.None;
			}
		}

		if (version == TimbermillReleaseVersion || version == TimbermillDeveloperVersion)
		{
			if (this.PlayerCount == 2 || this.PlayerCount == 8)
			{
				GameEngine.Instance.SetMultiForFour(true);
				GameEngine.TimbermillMode = TimbermillGameMode.FourPlayers;
			}
		}
		
		if (version == For8_TimbermillReleaseVersion || version == For8_TimbermillDeveloperVersion)
		{
			if (this.PlayerCount == 2 || this.PlayerCount == 4)
			{
				GameEngine.Instance.SetMultiForFour(true);
				GameEngine.TimbermillMode = TimbermillGameMode.EightPlayers;
			}
		}

		// Clears all per-lobby state before any member data is read, so slots, counters and
		// presentations start fresh in the new lobby.
		this.wasKicked = false;
        this.isWaitingForRestart = false;
		GameEngine.Instance.dontShowShop = false;
		GameEngine.Instance.mode = GameMode.NetworkMultiplayer;

		this.timeInLobby = 0f;
		this.currentRound = 0;
		this.deadMembers.Clear();
		this.presentetedPlayers.Clear();
		this.connectedPlayers.Clear();
		this.steamIDRemote.Clear();

		// The local data is published first so that the rebuild that follows can read a complete
		// entry for the local member.
		this.UpdateLobbyMemberData();
		this.ClearLobbyMembers();
		this.RefreshLobbyMembers();
		this.multiplayerScene.ResetPlayersReadyText();
		this.multiplayerScene.ShowPlayersReadyText();

		// The owner generates and publishes the scene settings and starts the Search timer, so an
		// owner left alone moves to another lobby later. A client must read Seed, EnvId and
		// PlayNow, and leaves the lobby if any of them fails to parse.
		if (this.steamNetwork.IamLobbyOwner)
		{
			if (this.clientState == ClientState.CreatingPrivateLobby)
			{
				this.isPrivateLobby = true;
			}
			else
			{
				this.isPrivateLobby = false;
			}

			this.UpdateLobbyData();
			this.SetPlayNow(false);
			this.StartTimer(LobbyTimerType.Search);
		}
		else
		{
			if (!int.TryParse(this.steamNetwork.GetLobbyData("Seed"), out this.currSeed))
			{
				if (Platform.Current.AllowDebug)
				{
					Debug.Log("Failed on parse Lobby Seed! Leaving lobby...");
				}
				this.LeaveLobby();
				return;
			}

			if (!int.TryParse(this.steamNetwork.GetLobbyData("EnvId"), out this.currEnvId))
			{
				if (Platform.Current.AllowDebug)
				{
					Debug.Log("Failed on parse Lobby EnvId! Leaving lobby...");
				}
				this.LeaveLobby();
				return;
			}

			if (!bool.TryParse(this.steamNetwork.GetLobbyData("PlayNow"), out this.playNow))
			{
				if (Platform.Current.AllowDebug)
				{
					Debug.Log("Failed on parse Lobby PayNow! Leaving lobby...");
				}
				this.LeaveLobby();
				return;
			}

			// The parsed PlayNow value is discarded here; later changes arrive through
			// OnLobbyDataUpdate, which compares against this false value.
			playNow = false;
			GameEngine.Instance.playOnMultiplayerConnected();
		}

		// Loading the scene with the agreed seed and environment is what later runs
		// EnvironmentInitialized in the WaitingForLoadScene branch.
		this.clientState = ClientState.WaitingForLoadScene;
		this.multiplayerScene.PrepareScene(this.currEnvId, this.currSeed, false, GameMode.NetworkMultiplayer);
		this.multiplayerScene.RefreshPlayerAvatarPanel(0);
		this.ResetAvatarPanels();
	}

	public void MemberLeft(ulong steamId)
	{
		if (this.steamNetwork.IsLobbyExist)
		{
            // In four-player or larger modes, a departure once the match is underway (any round
            // played, or connecting) turns the player into a dead seat when others remain; every
            // other case resets the lobby.
            if (this.PlayerCount >= 4 && (this.currentRound > 0 || this.clientState == ClientState.Connecting || this.clientState == ClientState.Connected) && this.steamNetwork.GetNumLobbyMembers() > 1)
			{
				this.MemberLeftFromTimbermill(steamId);
				return;
			}

			this.StopOpponentPresentation(steamId);
			this.StopAllCoroutines();

            this.StopAllTimers();
            this.wasKicked = false;
			this.needRestart = false;
			this.timeInLobby = 0f;
			GameEngine.Instance.playMemberLeft();
			GameEngine.Instance.HandlePlayerNotDiedInFourMultiplayerGame();
			this.CloseP2PSessionWithUser(steamId);

			if (GameEngine.Instance.wasSinglelMultiplayer && this.steamNetwork.GetNumLobbyMembers() == 1)
			{
				this.multiplayerScene.LeaveLobby();
				return;
			}

			this.SetPlayNow(false);
			multiplayerScene.ResetPlayersReadyText();
			multiplayerScene.ShowPlayersReadyText();

			// Each remote member loses its lumberjack, avatar and slot, so the rebuild below
			// reassigns slots to whoever is still present.
			foreach (var member in this.lobbyMembers.Values)
            {
                if (member.steamID.m_SteamID != this.steamNetwork.GetSteamID())
                {
					var playerId = member.playerId;
					
                    this.multiplayerScene.HideLumberjack(playerId);
                    this.multiplayerScene.ResetPlayerAvatarPanel(playerId);
                    this.ClearLobbyMember(playerId);
                }
            }

			this.deadMembers.Clear();
            this.connectedPlayers.Clear();
            this.UpdateLobbyMemberData();
			this.RefreshLobbyMembers();

            // A departure after at least one round increments the local round and match win
            // streaks and records the result against the departed player.
            if (this.currentRound > 0)
            {
				this.multiplayerScene.IncreaseRoundWinCountInRow();
				this.multiplayerScene.IncreaseMatchWinCountInRow();
                GameEngine.Instance.IncreaseMultiWins(steamId, -1000);
            }
			
			this.ResetWins();	
						
			this.multiplayerScene.SetLumberjackCollider(0, false);
			this.multiplayerScene.SetInputAllowed(PlayerId.One, false);
			MyProfilePrefs.Save();
			
			// The owner reopens the lobby without changing the seed; when alone, it also restarts
			// the Search timer for a background search.
			if (this.steamNetwork.IamLobbyOwner)
			{
				this.OpenLobby();
				this.UpdateLobbyData(false);
				
				if (this.steamNetwork.GetNumLobbyMembers() == 1)
				{
					this.StartTimer(LobbyTimerType.Search);
				}
			}
			
			if (this.clientState != ClientState.WaitingForLoadScene)
			{
				this.clientState = ClientState.WaitingForLoadScene;			
				this.multiplayerScene.PrepareScene(this.currEnvId, this.currSeed, false, GameMode.NetworkMultiplayer);
			}
			
			multiplayerScene.UpdatePlayNowState();
		}
	}

	/// <summary>
	/// Keeps a departed player's seat as dead. It cancels the pending start and the search and wait
	/// timers (the kick timer only in the first round), marks the member dead and ready, and copies
	/// it into deadMembers so the rebuild keeps the seat.
	/// </summary>
	private void MemberLeftFromTimbermill(ulong steamId)
	{
		GameEngine.Instance.playMemberLeft();
		
		this.StopOpponentPresentation(steamId);
		this.StopCoroutine("DelayStartGame");
		this.StopTimer(LobbyTimerType.Search);
		this.StopTimer(LobbyTimerType.Wait);

		if (this.currentRound == 0)
		{
			this.StopTimer(LobbyTimerType.Kick);
		}
		
		this.SetPlayNow(false);

		var playerId = -1;
		if (this.lobbyMembers.ContainsKey(steamId))
		{
			playerId = this.lobbyMembers[steamId].playerId;
			this.multiplayerScene.ResetPlayerAvatarPanel(playerId);
			multiplayerScene.SetPlayerReadyText(playerId, true);

			this.lobbyMembers[steamId].isDead = true;
			this.lobbyMembers[steamId].isReady = true;

			if (!this.deadMembers.ContainsKey(steamId))
			{
				this.deadMembers.Add(steamId, new LobbyMember(this.lobbyMembers[steamId]));
			}
		}
		
		this.RefreshLobbyMembers();
		
		this.CloseP2PSessionWithUser(steamId);
		
		// A departed remote player is killed in the round with a branch death so that round-end
		// checks can finish without them.
		if (playerId > 0)
		{
			this.multiplayerScene.LumberjackDied(playerId, TimbermanDeadType.ByBranch);
			this.OnLumberjackDied(playerId, TimbermanDeadType.ByBranch);
		}

		if (this.steamNetwork.IamLobbyOwner)
		{
			this.CloseLobby();
			
			// If the server is still collecting Connect replies, the start condition is checked
			// again, because the departed player no longer needs to reply.
			if (clientState == ClientState.Connecting || clientState == ClientState.RestartingConnection)
			{
				CheckStartGame();
			}
		}
		
		multiplayerScene.UpdatePlayNowState();
		
		if (Platform.Current.AllowDebug)
		{
			Debug.Log("MemberLeftFromTimbermill: " + playerId);
		}
	}

	public void MemberEntered(ulong steamId)
	{
		if (this.steamNetwork.IsLobbyExist)
		{
			VoiceChatManager.Instance.AddMember(new CSteamID(steamId));
			
			// Joins within the first 5 s in the lobby play one sound and later ones another;
			// timers stop so a pending kick or search does not fire while the newcomer loads.
			if (this.timeInLobby > 5f)
			{
				GameEngine.Instance.playOnMultiplayerLobbyConnected();
			}
			else
			{
				GameEngine.Instance.playOnMultiplayerConnected();
			}

			this.StopAllTimers();
		
			if (steamId != this.steamNetwork.GetSteamID())
			{
				this.WaitForOpponentData(steamId);
			}
		}
	}
	
	#region Lumberjackregion
	public void WaitForAllOpponentsData()
	{
		this.RefreshLobbyMembers();
		foreach (var member in this.lobbyMembers.Values)
		{
			if (member.steamID.m_SteamID != this.steamNetwork.GetSteamID())
			{
				this.WaitForOpponentData(member.steamID.m_SteamID);
			}
		}
	}

	/// <summary>
	/// Sets up a gray placeholder lumberjack and avatar for the opponent, then passes this object
	/// to the opponent panel. Four-player modes use the opponent's slot as the panel index, and
	/// two-player mode always uses panel 2.
	/// </summary>
	public void WaitForOpponentData(ulong steamId)
	{
		this.RefreshLobbyMembers();
		
		var opp = this.GetLobbyMember(steamId);
		if (opp != null)
		{
			var playerId = opp.playerId;
            if (Platform.Current.AllowDebug)
			{
				Debug.Log("WaitForOpponentData ===== " + playerId);
			}
			
			this.multiplayerScene.SetUpGrayLumberJack(playerId);
			this.multiplayerScene.RefreshPlayerAvatar(playerId);
			var panelId = GameEngine.Instance.IsMultiForFour ? playerId : 2;
            this.multiplayerScene.OpponentPanel(panelId).WaitForOpponentData(steamId, this);
		}
	}

	/// <summary>
	/// Runs once an opponent's data is complete. The chosen lumberjack replaces the gray one when
	/// lumberId is not -1, and the introduction is held back while an end-of-match panel for four
	/// or eight players is shown.
	/// </summary>
	public void OnOpponentDataReceived(ulong steamId)
	{
        if (this.steamNetwork.IsLobbyExist && this.steamNetwork.GetNumLobbyMembers() > 1)
        {
		    var opp = this.GetLobbyMember(steamId);

		    if (opp != null && opp.steamID.m_SteamID != this.steamNetwork.GetSteamID())
		    {
			    var playerId = opp.playerId;

			    if (opp.lumberId > -1)
			    {
				    this.multiplayerScene.SetUpLumberJack(opp.lumberId, playerId, false, false);
			    }

			    if (GameEngine.Instance.IsPanelActive(PanelId.EndMultiplayerFourPanel) || GameEngine.Instance.IsPanelActive(PanelId.EndMultiplayerEightPanel))
			    {
				    if (Platform.Current.AllowDebug)
				    {
					    Debug.Log("New player! Waiting with presentation...");
				    }
			    }
			    else if (!this.presentetedPlayers.Contains(steamId))
			    {				    
				     this.StartPresentation(steamId);
			    }
		    }
        }
	}

	private void StartPresentation(ulong opponentId)
	{
		// The state is set even when the member lookup fails, and the SteamID is recorded so the
		// same opponent is not introduced twice.
		this.clientState = ClientState.Presentation;
		this.presentetedPlayers.Add(opponentId);
		
		var opp = this.GetLobbyMember(opponentId);
		if (opp != null)
		{
			var playerId = opp.playerId;
			
	        multiplayerScene.ChangeStatusMsg(" ");

			GameEngine.Instance.DismissPanel(PanelId.LobbyPanel);
			
			var panelId = GameEngine.Instance.IsMultiForFour ? playerId : 2;
			multiplayerScene.OpponentPanel(panelId).UpdateInfo(opp.rank, opp.skill, opp.name, this.multiplayerScene.GetPlayerAvatarTexture(opp.playerId));
			multiplayerScene.OpponentPanel(panelId).StartPresentation(opponentId);
			multiplayerScene.RefreshPlayerFrame(playerId, IsPlayerLobbyOwner(playerId));
		}
	}
	
	private void StopOpponentPresentation(ulong opponentId)
	{
		var opp = this.GetLobbyMember(opponentId);
		
		if (Platform.Current.AllowDebug)
		{
			Debug.Log("STOP PRESENTATION: " + opponentId);
		}
		
		if (this.presentetedPlayers.Contains(opponentId))
		{
			this.presentetedPlayers.Remove(opponentId);
		}

		if (opp != null)
		{
			var playerId = opp.playerId;
			
			var panelId = GameEngine.Instance.IsMultiForFour ? playerId : 2;
            this.multiplayerScene.OpponentPanel(panelId).StopWaitingForOpponentData();
			this.multiplayerScene.OpponentPanel(panelId).StopPresentation();
		}
	}

	/// <summary>
	/// Panel index 0 is not touched; panels 1 to MAX_PLAYERS - 1 stop both waiting and presenting.
	/// </summary>
	private void StopAllPresentationCoroutines()
	{
		for (var i = 1; i < MAX_PLAYERS; i++)
		{
            this.multiplayerScene.OpponentPanel(i).StopWaitingForOpponentData();
            this.multiplayerScene.OpponentPanel(i).StopPresentation();
		}
	}

	public void OnPresentationEnded(ulong opponentId)
	{
		// Continues only when no opponent panel is still playing, so overlapping introductions
		// resume the lobby once. The waiting state then follows the Steam member count, and the
		// match starts if everyone is already ready.
		if (this.clientState == ClientState.Presentation)
		{
			for (var i = 0; i < this.multiplayerScene.opponentPanel.Length; i++)
			{
				if (this.multiplayerScene.opponentPanel[i].IsPlaying)
				{
					return;
				}
			}
			
			var member = this.GetLobbyMember(opponentId);
			if (member != null)
			{
				var playerId = member.playerId;
				this.multiplayerScene.RefreshPlayerAvatar(playerId);
			}

			if (this.steamNetwork.GetNumLobbyMembers() < PlayerCount)
			{
				this.clientState = ClientState.WaitingForOponent;
			}
			else
			{
				this.clientState = ClientState.WaitingForReady;
			}

			var ready = this.AreAllPlayersReady();
			if (ready)
			{
				this.PlayersReadyInLobby();
			}
			else if (this.clientState == ClientState.WaitingForOponent || this.clientState == ClientState.WaitingForReady)
			{
				GameEngine.Instance.BringInPanel(PanelId.LobbyPanel);
			}
		}
	}
	

	private void CheckOpponentLumberId(int currLumberId, int prevLumberId, int playerId)
	{
		// Rebuilds the lumberjack only when a real choice (0 or more) differs from the previous
		// one; passing -1 as the previous value forces a rebuild for any real choice.
		if (currLumberId >= 0 && prevLumberId != currLumberId)
		{
			this.multiplayerScene.SetUpLumberJack(currLumberId, playerId, false, false);
		}
	}
	#endregion

	#region STEAM CALLBACKS
	public void OnFavoritesListChanged(FavoritesListChanged_t pCallback)
	{
		
	}

	public void OnLobbyInvite(LobbyInvite_t pCallback)
	{
		
	}

	public void OnLobbyEnter(LobbyEnter_t pCallback, EChatRoomEnterResponse enterStatus)
	{
		if (enterStatus == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
		{
			// If Steam reports a different lobby than the one recorded, the recorded one is left
			// and the id is replaced before the entry is processed.
			if (this.steamNetwork.Lobby.m_SteamID != pCallback.m_ulSteamIDLobby)
			{
				this.steamNetwork.LeaveLobby();
				this.steamNetwork.UpdateLobbySteamID(pCallback.m_ulSteamIDLobby);
			}
			if (Platform.Current.AllowDebug)
			{
				Debug.Log("ENTER LOBBY: " + pCallback.m_ulSteamIDLobby);
			}
			this.LobbyEnter();
		}
		else
		{
			// Failure handling depends on the pending action: a failed creation shows an error,
			// while a failed join reports an expired game to the single-player panel or shows an
			// error otherwise.
			if (this.clientState == ClientState.CreatingLobby)
			{
				this.ShowErrorMessage("Failed to created lobby!", true);
			}
			else if (this.clientState == ClientState.EnteringLobby)
			{
				if (GameEngine.Instance.wasSinglelMultiplayer)
				{
					this.singleLobbyPanel.GameExpired();
				}
				else
				{
					this.ShowErrorMessage("Failed to enter lobby!", true);
				}
			}
		}
	}

	public void OnLobbyDataUpdate(LobbyDataUpdate_t pCallback)
	{
		if (pCallback.m_bSuccess == 0)
		{
			return;
		}
		
		// An update whose member id equals the lobby id is a change to lobby data; any other id is
		// a change to that member's data.
		if (this.steamNetwork.Lobby.m_SteamID == pCallback.m_ulSteamIDMember)
		{
			// lobby
			if (!this.ImServer)
			{
				int seed;
                int envId;
                bool playNow;
                // Clients adopt the owner's new seed and environment so that the next scene reload
                // matches the server's.
                if (int.TryParse(this.steamNetwork.GetLobbyData("Seed"), out seed))
                {
	                if (seed != this.currSeed)
	                {
		                if (Platform.Current.AllowDebug)
		                {
			                Debug.LogWarning("UPDATE NEW SEED: " + this.currSeed);
		                }
		                this.currSeed = seed;
	                }
				}
                if (int.TryParse(this.steamNetwork.GetLobbyData("EnvId"), out envId))
                {
                    if (envId != this.currEnvId)
                    {
                        this.currEnvId = envId;
						if (Platform.Current.AllowDebug)
						{
	                        Debug.LogWarning("UPDATE NEW ENV: " + this.currEnvId);
						}
                    }
                }
                if (bool.TryParse(steamNetwork.GetLobbyData("PlayNow"), out playNow))
                {
                    if (playNow != this.playNow)
                    {
						this.playNow = playNow;
	                    if (Platform.Current.AllowDebug)
	                    {
		                    Debug.LogFormat("Play now changed to {0} in state {1}", playNow, _clientState);
	                    }
						// When the owner switches play-now on, a waiting client starts its kick
						// countdown, unless a kick has already happened.
						if (playNow && !ImServer)
						{
							if (clientState == ClientState.WaitingForOponent || clientState == ClientState.WaitingForReady)
							{
								if (!wasKicked)
								{
									this.StartTimer(LobbyTimerType.Kick);
								}
							}
						}
                    }
                }
			}	
		}
		else
		{
			// other members
			if (pCallback.m_ulSteamIDMember != this.steamNetwork.GetSteamID())
			{
				// Records the previous lumberId before refreshing, so CheckOpponentLumberId
				// rebuilds only on a real change. An unknown member causes a full rebuild, and -1
				// then forces a rebuild for any real choice.
				var lumberId = -1;
				var member = this.GetLobbyMember(pCallback.m_ulSteamIDMember);
				if (member == null)
				{
					RefreshLobbyMembers();
					member = GetLobbyMember(pCallback.m_ulSteamIDMember);
				}
				else
				{
                    lumberId = member.lumberId;
					member = this.RefreshAndSetLobbyMember(member.steamID);
				}
			
				if (member != null && !member.isDead)
                {
				    this.CheckOpponentLumberId(member.lumberId, lumberId, member.playerId);
                }
			}
		}
	}

	public bool GetLobbyMemberReplaceId(out ulong invalidSteamID)
	{
		// Returns the SteamID of the first member whose SteamID is not valid, or 0 and false when
		// every member's id is valid.
		foreach (var pair in this.lobbyMembers)
		{
			if (!pair.Value.ValidSteamID)
			{
				invalidSteamID = pair.Value.steamID.m_SteamID;
				return true;
			}
		}

		invalidSteamID = 0;
		return false;
	}

	public bool IsLobbyFullInGame()
	{
		ulong id;
		return GetLobbyMemberReplaceId(out id);
	}

	public void StopAllTimers()
	{
		foreach (var timer in this.lobbyTimers.Values)
		{
			timer.Stop();
		}
	}

	public bool IsTimerActive(LobbyTimerType timer)
	{
		return this.lobbyTimers[timer].isActive;
	}

	public void StartTimer(LobbyTimerType timerType, int timeOut = -1)
	{
		// An active timer is left running with its current countdown. A positive timeOut replaces
		// the timer's timeout before it starts, and starting Kick shows the countdown next to
		// every member who is not ready.
		if (!this.lobbyTimers[timerType].IsActive())
		{
			if (timeOut > 0)
			{
				this.lobbyTimers[timerType].SetTimeOut(timeOut);
			}
			
			this.lobbyTimers[timerType].Start();
			
			if (timerType == LobbyTimerType.Kick)
			{
				multiplayerScene.UpdatePlayNowState();
				foreach (var member in this.lobbyMembers.Values)
				{
					if (!member.isReady)
					{
						multiplayerScene.ShowPlayerTimerText(member.playerId, this.lobbyTimers[timerType].CurrentTime());
					}
				}
			}
		}
	}

	public void StopTimer(LobbyTimerType timerType)
	{
		// Stopping Kick also hides the countdown texts; the other timers have no on-screen text.
		this.lobbyTimers[timerType].Stop();
		
		if (timerType == LobbyTimerType.Kick)
		{
			this.multiplayerScene.HidePlayersTimerText();
		}
	}

	public void OnLobbyTimer(LobbyTimerType timerType)
	{
		if (Platform.Current.AllowDebug)
		{
			Debug.Log("OnTimer: " + timerType);
		}
		
		switch (timerType)
		{
			case LobbyTimerType.Search:
				this.OnSearchTimer();
				break;
			case LobbyTimerType.Kick:
				this.OnKickTimer();
				break;
			case LobbyTimerType.Wait:
				this.OnWaitTimer();
				break;
		}
	}

	private void OnSearchTimer()
	{
		// Fires a background search only while the owner is still alone in its lobby; the result
		// is handled in OnLobbyMatchList with joinLobbyNow false.
		if (this.steamNetwork.IsLobbyExist)
		{			
			if (this.steamNetwork.GetNumLobbyMembers() == 1)
			{
				this.SearchGame();
			}
		}
	}

	private void ForcePlayerReady()
	{
		// With the shop open, the shop is closed and OnTimberSelected runs, which marks the player
		// ready with the current lumberjack; otherwise the local player is simply marked ready.
		if (GameEngine.Instance.IsPanelActive(PanelId.ShopPanel_1))
		{
			GameEngine.Instance.shops[0].HideOnlyShop();
			GameEngine.Instance.DismissPanel(PanelId.ShopPanel_1);
			GameEngine.Instance.BringInPanel(PanelId.AvatarPanel_1);

            GameEngine.Instance.dontShowShop = false;
            GameEngine.Instance.ValidateCurrentLumberID();
            this.multiplayerScene.SetTimberToBack();
            this.OnTimberSelected();
        }
		else
		{
			var my = this.GetLobbyMemberById(0);
			if (my != null && !my.isReady)
			{
				this.ChangeReadyState(true);
			}
		}
	}
	
	private void OnKickTimer()
	{
		// Two-player first round: if the local player is ready, the opponent was the slow one, so
		// wasKicked is set (when someone else is present) and nothing else happens. Otherwise the
		// local player was not ready and leaves the lobby.
		if (PlayerCount == 2 && currentRound == 0)
		{
			var my = this.GetLobbyMemberById(0);

			if (my != null && my.isReady)
			{
				if (steamNetwork.GetNumLobbyMembers() > 1)
				{
					wasKicked = true;
				}
				return;
			}

			this.multiplayerScene.HidePlayersTimerText();
			if (this.steamNetwork.IsLobbyExist && this.clientState == ClientState.WaitingForReady || this.clientState == ClientState.Died)
			{
				this.LeaveLobby();
			}
		}
		else
		{
			// Other cases: with play-now on, or in the first round with someone unready, the first
			// expiry only forces the local player ready. A later expiry closes the lobby, replaces
			// an open shop with the default lumberjack, clears end panels and starts.
			if (this.playNow || !this.AreAllPlayersReady() && this.currentRound == 0)
			{
				if (!this.wasKicked)
				{
					this.wasKicked = true;
					this.ForcePlayerReady();
					return;
				}
			}

			if (this.ImServer)
			{
				this.CloseLobby();
			}
	
			if (GameEngine.Instance.IsPanelActive(PanelId.ShopPanel_1))
			{
				if (Platform.Current.AllowDebug)
				{
					Debug.Log("==> SHOP PANEL 1 ACTIVE => HIDING");
				}
				this.HideShowAndPlayDefault();
			}
			else
			{
				if (Platform.Current.AllowDebug)
				{
					Debug.Log("==> SHOP PANEL 1 HIDDEN");
				}
			}
			
			if (GameEngine.Instance.IsPanelActive(PanelId.EndMultiplayerFourPanel))
			{
                GameEngine.Instance.DismissPanel(PanelId.EndMultiplayerFourPanel, null);
                GameEngine.Instance.RemovePanelFromList(PanelId.EndMultiplayerFourPanel);
			}
            
			if (GameEngine.Instance.IsPanelActive(PanelId.EndMultiplayerEightPanel))
			{
				GameEngine.Instance.DismissPanel(PanelId.EndMultiplayerEightPanel, null);
				GameEngine.Instance.RemovePanelFromList(PanelId.EndMultiplayerEightPanel);
			}
			
			if (GameEngine.Instance.IsPanelActive(PanelId.EndMultiplayerGamePanel))
			{
				GameEngine.Instance.DismissPanel(PanelId.EndMultiplayerGamePanel, null);
				GameEngine.Instance.RemovePanelFromList(PanelId.EndMultiplayerGamePanel);
			}

			GameEngine.Instance.DismissPanel(PanelId.LobbyPanel);
			this.multiplayerScene.HidePlayersTimerText();
			this.PlayersReadyInLobby();
		}
	}

	private void OnWaitTimer()
	{
		// After the Wait timer, the server closes the lobby and the match starts with the empty
		// seat filled by a dead placeholder.
		if (this.ImServer)
		{
			this.CloseLobby();
		}
		
		GameEngine.Instance.DismissPanel(PanelId.LobbyPanel);
		this.PlayersReadyInLobby();
	}

	private void HideShowAndPlayDefault()
	{
		GameEngine.Instance.shops[0].HideOnlyShop();
		GameEngine.Instance.DismissPanel(PanelId.ShopPanel_1);
		GameEngine.Instance.BringInPanel(PanelId.AvatarPanel_1);

        GameEngine.Instance.dontShowShop = false;
		this.multiplayerScene.SetTimberToBack();

		GameEngine.Instance.shops[0].CurrentLumberId = 0;
		this.UpdateLobbyLumberID(0);
		this.multiplayerScene.SetUpLumberJack(0, 0, false, false);
	}

	/// <summary>
	/// Per-hit buffers for the local player: direction 1 for left, 0 for right, and the strength as
	/// a byte, so values above 255 wrap. Update sends them in batches and SendDeathMessage flushes
	/// them.
	/// </summary>
	private List<byte> directions = new List<byte>();
	private List<byte> strengths = new List<byte>();
    private float lastPlayerUpdate;
    private float lastMessageReceiveTime;
    private float roundStartTime;
    private int currSeed;
    private int currEnvId;
    private bool needRestart;

	public void TreeHitted(int playerId, bool left, int strength)
	{
		// Only hits by the local player (slot 0) are buffered; remote lumberjacks are driven by
		// received updates.
		if (playerId == 0)
		{
			this.OnTreeHitted(left, strength);
		}
	}

	private void OnTreeHitted(bool left, int strength)
	{
		this.directions.Add((byte) (left ? 1 : 0));
		this.strengths.Add((byte)strength);
	}
	
	public void TreeCutted(int playerId)
	{
		this.multiplayerScene.HandleTreeCuted((PlayerId)playerId, this.ImServer);
	}
    
    public void UpdateStripe(bool isMin, bool isMax)
    {
        // Stripe rule: once the minimum has been seen in a round, reaching the maximum unlocks the
        // Devil lumberjack. StartNewRound clears wasMin at the start of each round.
        if (isMin)
        {
            this.wasMin = true;
        }

        if (isMax && this.wasMin)
        {
            GameEngine.Instance.UnlockDevil();
        }
    }

	public void LuberjackDied(int playerId, TimbermanDeadType deadType)
	{
		// The engine's dead flag prevents a second report for the same player. A points death is
		// sent at once; other deaths are deferred to Update so that any batched update goes out
		// first.
		if (!GameEngine.Instance.IsPlayerDead(playerId))
		{
			if (Platform.Current.AllowDebug)
			{
				Debug.Log("LuberjackDied! PlayerId: " + playerId);
			}
			this.deadType = deadType;
			if (deadType == TimbermanDeadType.ByPoints)
			{
                this.SendDeathMessage(playerId, deadType);
            }
			else
			{
				this.deadMsgSend = true;
				this.deadPlayerId = playerId;	
			}
			this.OnLumberjackDied(playerId, deadType);
		}
	}
	
	private bool deadMsgSend;
	private int deadPlayerId = -1;
	private TimbermanDeadType deadType;

    private void SendDeathMessage(int playerId, TimbermanDeadType deadType)
    {
        // Clears the deferred flag first, so Update sends the message only once, then packs the
        // remaining buffered hits with the dead player's SteamID.
        this.deadMsgSend = false;
        this.deadPlayerId = -1;
        var member = this.GetLobbyMemberById(playerId);
		if (member != null)
		{
			if (Platform.Current.AllowDebug)
			{
                Debug.Log("SendDeathMessage: " + playerId + " Type: " + deadType);
			}

            this.lastPlayerUpdate = Time.unscaledTime;
            var message = new PlayerDiedMessage(this.directions.ToArray(), this.strengths.ToArray(), member.steamID.m_SteamID, deadType);
            this.directions.Clear();
            this.strengths.Clear();
            this.SendP2PPacket(message);
		}
    }
    
	private void CheckPlayerKillAchievement(int playerScore)
	{
		var myScore = GameEngine.Instance.GetPlayerPoints(0);
		// Worked rule: the kill counts when the local score is at least 22 points above the dead
		// player's. With 50 against 28 it counts; with 50 against 29 it does not.
		if (myScore - 22 >= playerScore)
		{
			GameEngine.Instance.IncreaseKilledPlayersByPoints();
		}
	}

	private void OnLumberjackDied(int playerId, TimbermanDeadType deadType)
	{
		if (playerId == 0 && deadType != TimbermanDeadType.ByPoints)
		{
			GameEngine.Instance.Check180BranchAchievement();
		}

		// In modes with more than two players each death is recorded and the round ends once at
		// most one player is alive. When the local player dies, it switches to WaitingForEnd with
		// input off.
		if (GameEngine.Instance.IsMultiForFour)
		{
			GameEngine.Instance.KillPlayer(playerId);

			if (playerId == 0)
			{
				if (Platform.Current.AllowDebug)
				{
					Debug.Log("UPS I DIED!");
				}

				GameEngine.Instance.HandlePlayerDiedInFourMultiplayerGame(playerId);
				this.clientState = ClientState.WaitingForEnd;
				this.multiplayerScene.SetInputAllowed((PlayerId)playerId, false);
			}
			else
			{
				if (deadType == TimbermanDeadType.ByPoints)
				{
					CheckPlayerKillAchievement(GameEngine.Instance.GetPlayerPoints(playerId));
				}
			}

			multiplayerScene.StripeManager.UpdateStripes(false);
			this.WaitingForAllPlayerEndRound();

		}
		else
		{
			// In two-player mode the survivor takes the round at once: a local death gives the win
			// to slot 1, and any other gives it to slot 0. The server then rerolls the seed for
			// the next reload.
			this.clientState = ClientState.Died;

			GameEngine.Instance.HandlePlayerDiedInMultiplayer(playerId);

			if (playerId == 0)
			{
				this.playerWins[1]++;
                multiplayerScene.OnMultiplayerRoundEnd(1);
                GameEngine.Instance.CheckSpeedyTreelesAchievement(false);
			}
			else
			{
                this.playerWins[0]++;
                multiplayerScene.OnMultiplayerRoundEnd(0);
                if (deadType == TimbermanDeadType.ByPoints)
                {
                    GameEngine.Instance.CheckSpeedyTreelesAchievement(true);
                }
                else
                {
                    GameEngine.Instance.CheckSpeedyTreelesAchievement(false);
                }
			}
			
			GameEngine.Instance.CheckUnlockedTimbermansNumber();
			GameEngine.Instance.CheckSteamerAchievement();
			multiplayerScene.SetInputAllowed(PlayerId.One, false);
			
			if (this.ImServer)
			{
				this.RandomNewSeed();
			}
			this.ResetReady();
			MyProfilePrefs.Save();
		}
	}

	public bool IsMemberValid(int playerId)
	{
		var member = this.GetLobbyMemberById(playerId);
		if (member == null)
		{
			return false;
		}

		return member.isValid && member.steamID.IsValid();
	}
	
	private void WaitingForAllPlayerEndRound()
	{
		if (this.clientState == ClientState.Playing || this.clientState == ClientState.WaitingForEnd)
		{
			// Round-end rule: once at most one player is alive, every slot that is alive and valid
			// gets a win, and alivePlayer keeps the last such index. If none qualifies, it stays 0
			// and takes the same branch as a local survivor.
			if (this.CheckAreAllPlayersDead())
			{
				GameEngine.Instance.HandlePlayerNotDiedInFourMultiplayerGame();
				
				if (Platform.Current.AllowDebug)
				{
					Debug.Log("GAME OVER!");
				}

				this.clientState = ClientState.Died;

				var alivePlayer = 0;
				for (var i = 0; i < MAX_PLAYERS; i++)
				{
					if (!GameEngine.Instance.IsPlayerDead(i) && IsMemberValid(i))
					{
						if (Platform.Current.AllowDebug)
						{
							Debug.LogFormat("Member {0} is alive and valid", i);
						}
						alivePlayer = i;
						this.playerWins[i]++;
					}
				}

				if (alivePlayer == 0)
				{
					GameEngine.Instance.CheckUnlockedTimbermansNumber();
					GameEngine.Instance.CheckSteamerAchievement();
					multiplayerScene.SetInputAllowed(PlayerId.One, false);
				}
				else
				{
					GameEngine.Instance.CheckSpeedyTreelesAchievement(false);
				}

				multiplayerScene.OnMultiplayerRoundEnd(alivePlayer);
				this.ResetReady();
				
				if (this.ImServer)
				{
					this.RandomNewSeed();
				}
				MyProfilePrefs.Save();
			}
		}
	}

	private bool CheckAreAllPlayersDead()
	{
		return GameEngine.Instance.PlayersAlive <= 1;
	}

	/// <summary>
	/// Disconnects, kicks and leaves all go through MemberLeft, and entries go through
	/// MemberEntered; other changes are ignored.
	/// </summary>
	public void OnLobbyChatUpdate(LobbyChatUpdate_t pCallback)
    {
        switch ((EChatMemberStateChange) pCallback.m_rgfChatMemberStateChange)
        {
            case EChatMemberStateChange.k_EChatMemberStateChangeDisconnected:
			case EChatMemberStateChange.k_EChatMemberStateChangeKicked:
            case EChatMemberStateChange.k_EChatMemberStateChangeLeft:
                this.MemberLeft(pCallback.m_ulSteamIDUserChanged);
                break;
            case EChatMemberStateChange.k_EChatMemberStateChangeEntered:
                this.MemberEntered(pCallback.m_ulSteamIDUserChanged);
                break;
        }
    }

	public void OnLobbyChatMsg(LobbyChatMsg_t pCallback)
	{
		
	}

	public void OnLobbyGameCreated(LobbyGameCreated_t pCallback)
	{
		
	}

	private uint lastLobbyCount;
	public uint LastLobbyCount
	{
		get
		{
			return lastLobbyCount;
		}
	}

	private CSteamID FindLobby(bool isDeveloper)
	{
		// Picks the tag for this build and mode. The other two tags of the same build are accepted
		// only for a search from the single-player panel.
		var findVersion = NetworkReleaseVersion;
		var others = new string[]{TimbermillReleaseVersion, For8_TimbermillReleaseVersion};

		if (isDeveloper)
		{
			if (this.PlayerCount == 8)
			{
				findVersion = For8_TimbermillDeveloperVersion;
                others = new[]{TimbermillDeveloperVersion, NetworkDeveloperVersion};
			}
			else if (this.PlayerCount == 4)
			{
				findVersion = TimbermillDeveloperVersion;
                others = new[]{For8_TimbermillDeveloperVersion, NetworkDeveloperVersion};
			}
			else
			{
				findVersion = NetworkDeveloperVersion;
				others = new[]{For8_TimbermillDeveloperVersion, TimbermillDeveloperVersion};
			}
		}
		else
		{
			if (this.PlayerCount == 8)
			{
				findVersion = For8_TimbermillReleaseVersion;
				others = new[]{TimbermillReleaseVersion, NetworkReleaseVersion};
			}
			else if (this.PlayerCount == 4)
			{
				findVersion = TimbermillReleaseVersion;
				others = new[]{For8_TimbermillReleaseVersion, NetworkReleaseVersion};
			}
			else
			{
				findVersion = NetworkReleaseVersion;
				others = new[]{For8_TimbermillReleaseVersion, TimbermillReleaseVersion};
			}
		}

		var firstLobby = CSteamID.Nil;
		var foundLobby = CSteamID.Nil;

		// Scans the last list result in order and skips the lobby already joined. A non-matching
		// lobby resets foundLobby, so the loop ends with Nil unless it breaks on a match.
		for (var i = 0; i < this.lastLobbyCount; i++)
		{
			foundLobby = this.steamNetwork.GetLobbyByIndex(i);

			if (foundLobby.m_SteamID == this.steamNetwork.Lobby.m_SteamID)
			{
				foundLobby = CSteamID.Nil;
				continue;
			}

            if (this.steamNetwork.GetLobbyData(foundLobby, "Version") == findVersion || 
				(this.joinLobbyFromSingle && System.Array.IndexOf(others, this.steamNetwork.GetLobbyData(foundLobby, "Version")) >= 0))
			{
				// A developer search takes the first match. A release search records the first
				// match, then in two-player mode with a known prevOpponent breaks at the first
				// match owned by someone else; otherwise it scans to the end and falls back to the
				// first match.
				if (!isDeveloper)
                {
					if (firstLobby.m_SteamID == 0)
					{
						firstLobby = foundLobby;
					}
					
                    var lobbyOwnerText = this.steamNetwork.GetLobbyData(foundLobby, "SteamID");
                    ulong lobbyOwnerId = 0;
                    ulong.TryParse(lobbyOwnerText, out lobbyOwnerId);

                    if (!GameEngine.Instance.IsMultiForFour && prevOpponent > 0 && lobbyOwnerId != prevOpponent)
                    {
                        break;
                    }
                }
				else
				{
					break;
				}
			}
			
			foundLobby = CSteamID.Nil;
		}

		// Fallback: the first match, which may be the previous opponent's lobby, or Nil when
		// nothing matched.
		if (!isDeveloper && foundLobby.m_SteamID <= 0)
		{
			foundLobby = firstLobby;
		}
		
		return foundLobby;
	}
	public void OnLobbyMatchList(LobbyMatchList_t pCallback, bool bIOFailure)
	{
		if (!bIOFailure && pCallback.m_nLobbiesMatching > 0)
		{
			this.lastLobbyCount = pCallback.m_nLobbiesMatching;
			var foundLobby = FindLobby(LaunchOptions.Instance.developer);

			// An immediate search joins the result, or hands it to the single-player panel; with
			// no result it creates a lobby after the notice, or reports not found to the panel.
			if (this.joinLobbyNow)
			{
				if (foundLobby.m_SteamID > 0)
				{
					if (this.joinLobbyFromSingle)
					{
						this.joinLobbyFromSingle = false;
						this.singleLobbyPanel.GameFound(foundLobby);
					}
					else
					{
						this.StopAllPresentationCoroutines();
						this.clientState = ClientState.EnteringLobby;
						this.steamNetwork.JoinLobby(foundLobby);
					}
				}
				else
				{
					if (!joinLobbyFromSingle)
					{
						StartCoroutine(this.GameNotFoundDelay());
					}
					else
					{
						this.joinLobbyFromSingle = false;
						this.singleLobbyPanel.GameNotFound();
					}
				}
			}
			else
			{
				// A background search moves an owner who is still alone into the found lobby; with
				// no result it restarts the Search timer.
				if (foundLobby.m_SteamID > 0)
				{
					if (this.steamNetwork.IsLobbyExist && this.steamNetwork.GetNumLobbyMembers() == 1)
					{
						this.steamNetwork.LeaveLobby();
						this.clientState = ClientState.EnteringLobby;
						this.StopAllPresentationCoroutines();
						this.steamNetwork.JoinLobby(foundLobby);
					}
				}
				else
				{
					if (this.steamNetwork.IsLobbyExist && this.steamNetwork.GetNumLobbyMembers() == 1)
					{
						// Assigning the state to itself reruns the setter, refreshing the status
						// text and watchdog for the current state.
						this.clientState = this.clientState;
						this.StartTimer(LobbyTimerType.Search);
					}
				}
			}
		}
		else
		{
			// A failed or empty list request leads to the same outcomes as an immediate search
			// that found nothing.
			this.lastLobbyCount = 0;
			if (joinLobbyFromSingle)
			{
				this.joinLobbyFromSingle = false;
				this.singleLobbyPanel.GameNotFound();
			}
			else
			{
				if (Platform.Current.AllowDebug)
				{
					Debug.Log("Lobby not found!");
				}
				StartCoroutine(this.GameNotFoundDelay());
			}
		}
	}

	public void OnLobbyKicked(LobbyKicked_t pCallback)
	{
		
	}

	public void OnLobbyCreated(LobbyCreated_t pCallback, bool bIOFailure)
	{
		if (bIOFailure && pCallback.m_eResult == EResult.k_EResultOK)
			return;
		
		// Each listed failure result shows its own message and leaves any lobby; other results
		// show nothing here.
		switch (pCallback.m_eResult)
		{
			case EResult.k_EResultNoConnection:
				this.ShowErrorMessage("Steam client doesn't have a connection!", false);
				break;
			case EResult.k_EResultTimeout:
				this.ShowErrorMessage("Steam servers didn't respond!", false);
				break;
			case EResult.k_EResultFail:
				this.ShowErrorMessage("Unknown internal error!", false);
				break;
			case EResult.k_EResultAccessDenied:
				this.ShowErrorMessage("You don't have rights to create lobby!", false);
				break;
			case EResult.k_EResultLimitExceeded:
				this.ShowErrorMessage("Your game client has created too many lobbies!", false);
				break;
		}
	}

	public void OnFavoritesListAccountsUpdated(FavoritesListAccountsUpdated_t pCallback)
	{
		
	}

	public void OnGameLobbyJoinRequested(GameLobbyJoinRequested_t pCallback)
	{
		// Accepting an invite leaves the current lobby first, clears the single-player markers and
		// closes the pause options, then joins through the normal entry path.
		if (this.steamNetwork.IsLobbyExist)
        {
			if (GameEngine.Instance.wasSinglelMultiplayer)
			{
				GameEngine.Instance.wasSinglelMultiplayer = false;
				GameEngine.Instance.multiForFourFromSingle = false;
			}
			this.steamNetwork.LeaveLobby();
        }
        
		if (GameEngine.Instance.state == GameEngine.State.Pause)
		{
			GameEngine.Instance.hideOptions();
		}

		this.JoinLobby(pCallback.m_steamIDLobby);
	}
	#endregion

	// network
	public bool SendP2PPacket(BaseServerMessage message, CSteamID notSendTo)
	{
		// Broadcasts reliably to every living remote member except notSendTo. Every target is
		// attempted, and the result is false if any single send failed.
		var ret = true;

		foreach (var member in this.lobbyMembers.Values)
		{
			if (member.steamID.m_SteamID != this.steamNetwork.GetSteamID() && !member.isDead && notSendTo.m_SteamID != member.steamID.m_SteamID)
			{
				if (!SendP2PPacket(member.steamID, message))
				{
					ret = false;
				}
			}
		}
		
		return ret;
	}
	
	public bool SendP2PPacket(BaseServerMessage message)
	{
		// Same broadcast without an exclusion; dead seats are skipped.
		var ret = true;

		foreach (var member in this.lobbyMembers.Values)
		{
			if (member.steamID.m_SteamID != this.steamNetwork.GetSteamID() && !member.isDead)
			{
				if (!SendP2PPacket(member.steamID, message))
				{
					ret = false;
				}
			}
		}
		
		return ret;
	}

	public bool SendP2PPacket(CSteamID _steamIDRemote, BaseServerMessage message)
	{
		// After a successful send, the target is tracked as an open session, unless it is a known
		// dead member. Tracked sessions are pinged and closed by the session helpers.
		var result = this.SendP2PPacket(_steamIDRemote, message.ToBytes());
		
		var remote = this.GetLobbyMember(_steamIDRemote.m_SteamID);
		
		if (result && !this.steamIDRemote.Contains(_steamIDRemote))
		{
			if (remote != null)
			{
				if (!remote.isDead)
				{
					if (Platform.Current.AllowDebug)
					{
						Debug.LogWarning("NEW CONNECTION! " + _steamIDRemote.m_SteamID);
					}
					this.steamIDRemote.Add(_steamIDRemote);
				}
			}
			else
			{
				if (Platform.Current.AllowDebug)
				{
					Debug.LogWarning("NEW CONNECTION! " + _steamIDRemote.m_SteamID);
				}
				this.steamIDRemote.Add(_steamIDRemote);
			}
		}

		return result;
	}

	public bool SendP2PPacket(CSteamID steamIDRemote, byte[] data)
	{
		// Reliable delivery on channel 0, the channel the receive loops read.
		return SteamNetworking.SendP2PPacket(steamIDRemote, data, (uint)data.Length, EP2PSend.k_EP2PSendReliable, 0);
	}
	
	public bool SendP2PPacketUnreliable(BaseServerMessage message)
	{
		// Unreliable broadcast used for pings; unlike the reliable broadcast it does not skip dead
		// seats.
		var ret = true;

		foreach (var member in this.lobbyMembers.Values)
		{
			if (member.steamID.m_SteamID != this.steamNetwork.GetSteamID())
			{
				if (!SendP2PPacketUnreliable(member.steamID, message))
				{
					ret = false;
				}
			}
		}
		
		return ret;
	}

	public bool SendP2PPacketUnreliable(CSteamID steamIDRemote, BaseServerMessage message)
	{
		return SendP2PPacketUnreliable(steamIDRemote, message.ToBytes());
	}

	public bool SendP2PPacketUnreliable(CSteamID steamIDRemote, byte[] data)
	{
		return SteamNetworking.SendP2PPacket(steamIDRemote, data, (uint)data.Length, EP2PSend.k_EP2PSendUnreliable, 0);
	}

	private void CloseP2PSessionWithUser(ulong steamID)
	{
		// Closes the tracked session with one peer and removes it from voice chat. The voice flag
		// passed is true when no session was tracked, and the peer is dropped from
		// connectedPlayers so a pending start no longer waits for it.
		var index = -1;
		var needDisconnect = false;
		
		for (var i = 0; i < this.steamIDRemote.Count; i++)
		{
			if (this.steamIDRemote[i].m_SteamID == steamID)
			{
				index = i;
				
				if (Platform.Current.AllowDebug)
				{
					Debug.LogWarning("CLOSE CONNECTION! " + this.steamIDRemote[i].m_SteamID);
				}
				
				this.steamNetwork.CloseP2PSessionWithUser(this.steamIDRemote[i]);
				needDisconnect = true;
				break;
			}
		}

		VoiceChatManager.Instance.RemoveMember(new CSteamID(steamID), !needDisconnect);

		if (index >= 0)
		{
			this.steamIDRemote.RemoveAt(index);
		}

		if (this.connectedPlayers.Contains(steamID))
		{
			this.connectedPlayers.Remove(steamID);
		}

	}
	
	private void CloseP2PSessionWithAllUsers()
	{
        // Closes every tracked session and its voice member, then empties both the session list
        // and connectedPlayers.
        for (var i = 0; i < this.steamIDRemote.Count; i++)
        {
            if (Platform.Current.AllowDebug)
            {
                Debug.LogWarning("CLOSE CONNECTION! " + this.steamIDRemote[i].m_SteamID);
            }

            VoiceChatManager.Instance.RemoveMember(this.steamIDRemote[i], false);
            this.steamNetwork.CloseP2PSessionWithUser(this.steamIDRemote[i]);
        }

		this.connectedPlayers.Clear();
		this.steamIDRemote.Clear();
	}
	
	public void OnP2PSessionRequest(P2PSessionRequest_t pCallback)
	{
		// Every incoming session request is accepted, and the peer is tracked once it is accepted.
		if (this.steamNetwork.AcceptP2PSessionWithUser(pCallback.m_steamIDRemote))
		{
			if (!this.steamIDRemote.Contains(pCallback.m_steamIDRemote))
			{
				this.steamIDRemote.Add(pCallback.m_steamIDRemote);
			}
		}
	}

	public void OnP2PSessionConnectFail(P2PSessionConnectFail_t pCallback)
	{
		// Only failures on tracked sessions matter; unless an error is already shown, all sessions
		// close and the lobby is left with an error.
		if (this.steamIDRemote.Contains(pCallback.m_steamIDRemote))
		{
			if (isErrorVisible)
			{
				return;
			}
			
			if (Platform.Current.AllowDebug)
			{
				Debug.LogWarning("The connection closed unexpectedly");
			}
			
			this.CloseP2PSessionWithAllUsers();
			this.ShowErrorMessage("The connection closed unexpectedly", false);
		}
	}
	
	public void ShowVoiceAnimation(CSteamID clientID, bool state)
	{
		// These voice helpers translate a SteamID into the scene's player id through the member's
		// slot and forward the state; an unknown SteamID does nothing, and
		// GetPlayerVoiceChatEnabled returns false for it.
		foreach (var pair in lobbyMembers)
		{
			if (pair.Key == clientID.m_SteamID)
			{
				multiplayerScene.SetVoiceChatActive(multiplayerScene.GetPlayerId(pair.Value.playerId), state);
			}
		}
	}

    public void SetVoiceChatListening(CSteamID clientID, bool state)
    {
        foreach (var pair in lobbyMembers)
        {
            if (pair.Key == clientID.m_SteamID)
            {
                multiplayerScene.SetVoiceChatListening(multiplayerScene.GetPlayerId(pair.Value.playerId), state);
            }
        }
    }
	
	public void UpdateVoiceChatEnabled(CSteamID clientID, bool voiceChatEnabled)
	{
		foreach (var pair in lobbyMembers)
		{
			if (pair.Key == clientID.m_SteamID)
			{
				multiplayerScene.SetVoiceChatEnabled(multiplayerScene.GetPlayerId(pair.Value.playerId), voiceChatEnabled);
			}
		}
	}
	
	public bool GetPlayerVoiceChatEnabled(CSteamID clientID)
	{
		foreach (var pair in lobbyMembers)
		{
			if (pair.Key == clientID.m_SteamID)
			{
				return multiplayerScene.GetPlayerVoiceChatEnabled(multiplayerScene.GetPlayerId(pair.Value.playerId));
			}
		}

		return false;
	}
}
