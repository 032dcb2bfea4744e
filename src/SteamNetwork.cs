/*
 * Wraps Steamworks matchmaking, friends and P2P networking for lobby play. Outgoing requests go
 * straight to SteamMatchmaking or SteamNetworking. Replies arrive through the Callback and
 * CallResult handles registered at construction. Each handler logs when debugging is on and
 * forwards the event to the single INetworkReceiver set by SetReceiver, if there is one. The
 * current lobby id in m_Lobby is the shared state: lobby entry, lobby creation and LeaveLobby
 * change it, and every overload without a lobby argument acts on it. Lobby requests need the
 * constructor to have run while SteamManager was initialized, because only then do the call-result
 * handles exist.
 */
#region Using

using System;
using System.IO;
using System.Net.NetworkInformation;
using UnityEngine;
using Steamworks;

#endregion Using

public class SteamNetwork
{
	/// <summary>
	/// Callback handles fire for every broadcast of their event type, not only for calls made by
	/// this class. They are created in CreateCallbacks and held in fields so they live as long as
	/// this object.
	/// </summary>
	protected Callback<FavoritesListChanged_t> m_FavoritesListChanged;
	protected Callback<LobbyInvite_t> m_LobbyInvite;
	protected Callback<LobbyEnter_t> m_LobbyEnter;
	protected Callback<LobbyDataUpdate_t> m_LobbyDataUpdate;	
	protected Callback<LobbyChatUpdate_t> m_LobbyChatUpdate;	
	protected Callback<LobbyChatMsg_t> m_LobbyChatMsg;			
	protected Callback<LobbyGameCreated_t> m_LobbyGameCreated;
	protected Callback<LobbyKicked_t> m_LobbyKicked;

	protected Callback<FavoritesListAccountsUpdated_t> m_FavoritesListAccountsUpdated;
	protected Callback<GameLobbyJoinRequested_t> m_GameLobbyJoinRequested;

	/// <summary>
	/// CallResult handles fire only for the SteamAPICall_t passed to their Set method.
	/// RequestLobbyList, CreateLobby and JoinLobby point them at each new call. They stay null if
	/// Steam was not initialized when this object was built.
	/// </summary>
	protected CallResult<LobbyEnter_t> OnLobbyEnterCallResult;
	protected CallResult<LobbyMatchList_t> OnLobbyMatchListCallResult;
	protected CallResult<LobbyCreated_t> OnLobbyCreatedCallResult;

	protected Callback<P2PSessionRequest_t> m_P2PSessionRequest;
	protected Callback<P2PSessionConnectFail_t> m_P2PSessionConnectFail;
	protected Callback<SocketStatusCallback_t> m_SocketStatusCallback_t;

	private CGameID m_GameID;

	private CSteamID steamIDRemote = new CSteamID(0);
	public CSteamID SteamIDRemote {
		get { return steamIDRemote; }
	}

	/// <summary>
	/// Id of the lobby this client is in or is about to join. An m_SteamID of 0 means no lobby,
	/// which is what IsLobbyExist checks. CSteamID.Nil, written on leave or on a failed entry, also
	/// has id 0.
	/// </summary>
	private CSteamID m_Lobby = new CSteamID ();
	public CSteamID Lobby {
		get { return m_Lobby; }
	}

	/// <summary>
	/// Sets the target lobby without contacting Steam, for example from an invite, so that the
	/// parameterless JoinLobby can then join it.
	/// </summary>
	public void UpdateLobbySteamID( ulong steamID )
	{
		m_Lobby = new CSteamID ( steamID );
	}

	/// <summary>
	/// Single listener for all forwarded events. While it is null, events are only logged.
	/// </summary>
	private INetworkReceiver m_NetworkReceiver;

	// @INIT

	public SteamNetwork ()
	{
		// Without an initialized Steam API no handles are registered, so later lobby requests fail
		// on the null CallResult fields.
		if (SteamManager.Initialized) CreateCallbacks ();
	}


	/// <summary>
	/// Local user's 64-bit Steam id, read from SteamUser on each call.
	/// </summary>
	public ulong GetSteamID(){

		return SteamUser.GetSteamID().m_SteamID;
	}

	public bool IsLobbyExist {
		get { return m_Lobby.m_SteamID != 0; }
	}		
	public bool IamLobbyOwner {
		// The owner is read from Steam on every access rather than cached, so it reflects whoever
		// owns the lobby now.
		get { return ( SteamMatchmaking.GetLobbyOwner(m_Lobby) == SteamUser.GetSteamID() ); }
	}
	public CSteamID LobbyOwner {
		get { return SteamMatchmaking.GetLobbyOwner(m_Lobby); }
	}

	/// <summary>
	/// Rejects a zero lobby id, an id that is not a lobby, and a zero member id before asking
	/// Steam. It then scans the member list linearly; with 4 members it checks indexes 0 to 3 and
	/// stops at the first match.
	/// </summary>
	public bool IsMemberOfLobby(CSteamID lobby, CSteamID member)
	{
		if (lobby.m_SteamID == 0) return false;
		if (!lobby.IsLobby ()) return false;
		if (member.m_SteamID == 0) return false;

		bool bIsMember = false;
		int numLobbyMembers = SteamMatchmaking.GetNumLobbyMembers(lobby);
		for( int i = 0; i < numLobbyMembers; i++ )
		{
			CSteamID lobbyMember = SteamMatchmaking.GetLobbyMemberByIndex( lobby, i );
			if( lobbyMember == member ) { bIsMember = true; break; }
		}
		return bIsMember;
	}




	// SET RECEIVERS

	public void SetReceiver (INetworkReceiver networkReceiver) {
		this.m_NetworkReceiver = networkReceiver;
	}

	// REQUEST LOBBYS

	public void RequestLobbyList ()
	{
		// Filters added beforehand through the two Add...Filter methods apply to this request. The
		// result arrives in OnLobbyMatchList.
		SteamAPICall_t hSteamAPICall = SteamMatchmaking.RequestLobbyList ();
		OnLobbyMatchListCallResult.Set( hSteamAPICall );
	}

	public void AddRequestLobbyListNearValueFilter (string pchKeyToMatch, int value)
	{
		// Prefers lobbies whose numeric lobby data under the key is close to value. It has to be
		// added before RequestLobbyList.
		SteamMatchmaking.AddRequestLobbyListNearValueFilter( pchKeyToMatch, value );
	}

	public void AddRequestLobbyListDistanceFilter (ELobbyDistanceFilter eLobbyDistanceFilter)
	{
		SteamMatchmaking.AddRequestLobbyListDistanceFilter (eLobbyDistanceFilter);
	}

	// LOBBY

	public void CreateLobby ( ELobbyType lobbyType )
	{
		if( Platform.Current.AllowDebug ) Debug.LogFormat("Create lobby for {0} players",GameEngine.TimbermillPlayerCount);
		// The lobby's member limit is GameEngine.TimbermillPlayerCount. The outcome arrives in
		// OnLobbyCreated, which records the new lobby id.
		SteamAPICall_t hSteamAPICall = SteamMatchmaking.CreateLobby( lobbyType, GameEngine.TimbermillPlayerCount );
		OnLobbyCreatedCallResult.Set( hSteamAPICall );
	}

	public void JoinLobby ( CSteamID lobby )
	{
		SteamAPICall_t hSteamAPICall = SteamMatchmaking.JoinLobby( lobby );
		// This call result goes to OnLobbyEnterResult, which does nothing. m_Lobby and the
		// receiver are updated only by the broadcast LobbyEnter_t handled in OnLobbyEnter.
		OnLobbyEnterCallResult.Set( hSteamAPICall );
	}

	public void JoinLobby ()
	{
		JoinLobby ( m_Lobby );
	}

	public void LeaveLobby ()
	{
		if (Platform.Current.AllowDebug) Debug.Log ("LEAVE LOBBY: " + m_Lobby.m_SteamID);

		// Input handling is stopped first and Steam is told next. m_Lobby is cleared last because
		// the LeaveLobby call still needs the id; afterwards IsLobbyExist is false.
		GameEngine.Instance.StopHandlingInput();	// TimberMill
		SteamMatchmaking.LeaveLobby (m_Lobby);
		m_Lobby = CSteamID.Nil;
	}

	public void InviteFriendToLobby ()
	{
		// Opens the Steam overlay's invite dialog for the current lobby.
		SteamFriends.ActivateGameOverlayInviteDialog (m_Lobby);
	}

	public CSteamID GetLobbyByIndex (int index)
	{
		// Valid only after a lobby list result, for indexes from 0 up to one less than that
		// result's m_nLobbiesMatching.
		return SteamMatchmaking.GetLobbyByIndex(index);
	}

	// LOBBY DATA

	public void SetLobbyData (CSteamID steamIDLobby, string pchKey, string pchValue)
	{
		// Steam accepts lobby-wide data only from the lobby owner. Changes reach members as
		// LobbyDataUpdate_t, which OnLobbyDataUpdate forwards.
		SteamMatchmaking.SetLobbyData (steamIDLobby, pchKey, pchValue);
	}
	public void SetLobbyData (string pchKey, string pchValue)
	{
		SetLobbyData (m_Lobby, pchKey, pchValue);
	}

	public string GetLobbyData (CSteamID steamIDLobby, string pchKey)
	{
		return SteamMatchmaking.GetLobbyData (steamIDLobby, pchKey);
	}
	public string GetLobbyData (string pchKey)
	{
		return GetLobbyData (m_Lobby, pchKey);
	}

	public void SetLobbyMemberData (CSteamID steamIDLobby, string pchKey, string pchValue)
	{
		// Writes the local user's own entries in the lobby, which is why there is no user
		// argument.
		SteamMatchmaking.SetLobbyMemberData (steamIDLobby, pchKey, pchValue);
	}

	public void SetLobbyMemberData (string pchKey, string pchValue)
	{
		SetLobbyMemberData (m_Lobby, pchKey, pchValue);
	}

	public string GetLobbyMemberData (CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey)
	{
		return SteamMatchmaking.GetLobbyMemberData (steamIDLobby, steamIDUser, pchKey);
	}

	public string GetLobbyMemberData (CSteamID steamIDUser, string pchKey)
	{
		return GetLobbyMemberData (m_Lobby, steamIDUser, pchKey);
	}

	public int GetNumLobbyMembers ()
	{
		return SteamMatchmaking.GetNumLobbyMembers (m_Lobby);
	}

	public int GetNumLobbyMembers (CSteamID lobby)
	{
		return SteamMatchmaking.GetNumLobbyMembers (lobby);
	}

	/// <summary>
	/// Copies a friend's medium Steam avatar into a new 64 by 64 RGBA32 texture. An id of 0 returns
	/// null at once. A negative id skips the copy, so avatarRetval stays false and the texture is
	/// destroyed. On success the caller owns the returned texture.
	/// </summary>
	public Texture2D GetLobbyMemberAvatar( LobbyMember member )
	{
		Texture2D friendAvatar = null;
		if (member == null) return null;
		try 
		{
			int avatarSize = 64;
			int friendAvatarID = SteamFriends.GetMediumFriendAvatar( member.steamID );
			if( friendAvatarID == 0 ) return null;

			bool avatarRetval = false;

			friendAvatar = new Texture2D ( avatarSize, avatarSize, TextureFormat.RGBA32, false );
			byte[] avatarData = new byte[0];
			if (friendAvatarID > 0) {

				// Four bytes per RGBA pixel: 4 * 64 * 64 = 16384 bytes.
				int actualAvatarSize = 4 * avatarSize * avatarSize;
				avatarData = new byte[ actualAvatarSize ];

				avatarRetval = SteamUtils.GetImageRGBA( friendAvatarID, avatarData, actualAvatarSize );
			}

			if (avatarRetval) 
			{
				// The buffer length matches the texture's RGBA32 size exactly, which
				// LoadRawTextureData requires. Apply then uploads the pixels to the GPU.
				friendAvatar.LoadRawTextureData( avatarData );
				friendAvatar.Apply();
				return friendAvatar;
			}
		} 
		catch ( Exception e ) 
		{
			Debug.Log( e.Message );
		}
		// Reached on a failed copy or an exception. It destroys the unused texture so it is not
		// left behind.
		UnityEngine.Object.Destroy( friendAvatar );
		return null;
	}

	// SEND / RECEIVE DATA (P2P)

	public bool SendDataTo ( CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0 ) 
	{
		// cubData is the number of bytes of pubData to send. The send type sets reliability, and
		// nChannel must match the channel the other side reads.
		return SteamNetworking.SendP2PPacket( steamIDRemote, pubData, cubData, eP2PSendType, nChannel );
	}
	
	public bool AcceptP2PSessionWithUser( CSteamID steamIDRemote ) 
	{
		// Incoming requests are only forwarded by OnP2PSessionRequest, so this call is what lets
		// packets from that user through.
		return SteamNetworking.AcceptP2PSessionWithUser ( steamIDRemote );
	}

	public bool CloseP2PSessionWithUser( CSteamID steamIDRemote ) 
	{
		return SteamNetworking.CloseP2PSessionWithUser ( steamIDRemote );
	}

	// @CALLBACKS

	private void CreateCallbacks ()
	{
		m_GameID = new CGameID (SteamUtils.GetAppID ());
		m_FavoritesListChanged = Callback<FavoritesListChanged_t>.Create (OnFavoritesListChanged);
		m_LobbyInvite = Callback<LobbyInvite_t>.Create (OnLobbyInvite);
		m_LobbyEnter = Callback<LobbyEnter_t>.Create (OnLobbyEnter);
		m_LobbyDataUpdate = Callback<LobbyDataUpdate_t>.Create (OnLobbyDataUpdate);
		m_LobbyChatUpdate = Callback<LobbyChatUpdate_t>.Create (OnLobbyChatUpdate);
		m_LobbyChatMsg = Callback<LobbyChatMsg_t>.Create (OnLobbyChatMsg);
		m_LobbyGameCreated = Callback<LobbyGameCreated_t>.Create (OnLobbyGameCreated);
		m_LobbyKicked = Callback<LobbyKicked_t>.Create (OnLobbyKicked);
		m_FavoritesListAccountsUpdated = Callback<FavoritesListAccountsUpdated_t>.Create (OnFavoritesListAccountsUpdated);
		m_GameLobbyJoinRequested = Callback<GameLobbyJoinRequested_t>.Create (OnGameLobbyJoinRequested);


		OnLobbyEnterCallResult = CallResult<LobbyEnter_t>.Create( OnLobbyEnterResult );
		OnLobbyMatchListCallResult = CallResult<LobbyMatchList_t>.Create( OnLobbyMatchList );
		OnLobbyCreatedCallResult	= CallResult<LobbyCreated_t>.Create ( OnLobbyCreated );

		m_P2PSessionRequest = Callback<P2PSessionRequest_t>.Create (OnP2PSessionRequest); 
		m_P2PSessionConnectFail = Callback<P2PSessionConnectFail_t>.Create (OnP2PSessionConnectFail);
		m_SocketStatusCallback_t = Callback<SocketStatusCallback_t>.Create (OnSocketStatusCallback);
	}


	private void OnFavoritesListChanged (FavoritesListChanged_t pCallback)
	{
		if (Platform.Current.AllowDebug) Debug.Log (String.Concat(new object[]{"[",FavoritesListChanged_t.k_iCallback,
				" - FavoritesListChanged] - " , pCallback.m_nIP , " -- " , pCallback.m_nQueryPort , " -- " , pCallback.m_nConnPort , " -- " , pCallback.m_nAppID , " -- " , pCallback.m_nFlags , " -- " , pCallback.m_bAdd , " -- " , pCallback.m_unAccountId }));
		if(m_NetworkReceiver != null) m_NetworkReceiver.OnFavoritesListChanged ( pCallback );
	}

	private void OnLobbyInvite (LobbyInvite_t pCallback)
	{
		if (Platform.Current.AllowDebug) Debug.Log(String.Concat(new object[]{"[",LobbyInvite_t.k_iCallback," - LobbyInvite] - " , pCallback.m_ulSteamIDUser , " -- " , pCallback.m_ulSteamIDLobby , " -- " , pCallback.m_ulGameID }));
		if(m_NetworkReceiver != null) m_NetworkReceiver.OnLobbyInvite ( pCallback );
	}

	private void OnLobbyEnter (LobbyEnter_t pCallback)
	{
		if (Platform.Current.AllowDebug) Debug.Log (String.Concat(new object[]{"[",LobbyEnter_t.k_iCallback,
			" - LobbyEnter] - " , pCallback.m_ulSteamIDLobby , " -- " , pCallback.m_rgfChatPermissions , " -- " , pCallback.m_bLocked , " -- " , pCallback.m_EChatRoomEnterResponse }));

		// The response field is a raw uint, so the success value is cast for the comparison. Any
		// other response, such as a full or missing lobby, clears m_Lobby.
		if (pCallback.m_EChatRoomEnterResponse == (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess) {
			// this player has join the lobby
			// so set the lobby id
			m_Lobby = (CSteamID)pCallback.m_ulSteamIDLobby;
		}
		else{
			m_Lobby = CSteamID.Nil;
		}

		// Runs after m_Lobby is updated. The receiver gets the response as the enum so it can tell
		// a success from each kind of failure.
		if(m_NetworkReceiver != null) m_NetworkReceiver.OnLobbyEnter ( pCallback, (EChatRoomEnterResponse) pCallback.m_EChatRoomEnterResponse );
	}

	private void OnLobbyEnterResult (LobbyEnter_t pCallback, bool bIOFailure, SteamAPICall_t apiCall)
	{
	}

	private void OnLobbyDataUpdate (LobbyDataUpdate_t pCallback)
	{
		if(m_NetworkReceiver != null) m_NetworkReceiver.OnLobbyDataUpdate ( pCallback );
	}

	private void OnLobbyChatUpdate (LobbyChatUpdate_t pCallback)
	{
		if(m_NetworkReceiver != null) m_NetworkReceiver.OnLobbyChatUpdate ( pCallback );
	}

	private void OnLobbyChatMsg (LobbyChatMsg_t pCallback)
	{
		if (Platform.Current.AllowDebug) Debug.Log (String.Concat (new object[] { "[", LobbyChatMsg_t.k_iCallback, " - LobbyChatMsg] - ", pCallback.m_ulSteamIDLobby, " -- ", pCallback.m_ulSteamIDUser, " -- ", pCallback.m_eChatEntryType, " -- ", pCallback.m_iChatID }));

		if(m_NetworkReceiver != null) m_NetworkReceiver.OnLobbyChatMsg ( pCallback );
	}

	private void OnLobbyGameCreated (LobbyGameCreated_t pCallback)
	{
		if (Platform.Current.AllowDebug) Debug.Log (String.Concat (new object[]{"[",LobbyGameCreated_t.k_iCallback,
			" - LobbyGameCreated] - " , pCallback.m_ulSteamIDLobby , " -- " , pCallback.m_ulSteamIDGameServer , " -- " , pCallback.m_unIP , " -- " , pCallback.m_usPort }));

		if(m_NetworkReceiver != null) m_NetworkReceiver.OnLobbyGameCreated ( pCallback );
	}

	/// <summary>
	/// bIOFailure is passed on so the receiver can tell a failed request from an empty list.
	/// m_nLobbiesMatching bounds the valid GetLobbyByIndex indexes.
	/// </summary>
	private void OnLobbyMatchList (LobbyMatchList_t pCallback, bool bIOFailure, SteamAPICall_t apiCall)
	{
		if (Platform.Current.AllowDebug) Debug.Log (String.Concat (new object[]{ "[",LobbyMatchList_t.k_iCallback,
			" - LobbyMatchList] - ", pCallback.m_nLobbiesMatching}));

		if(m_NetworkReceiver != null) m_NetworkReceiver.OnLobbyMatchList ( pCallback, bIOFailure );
	}

	private void OnLobbyKicked (LobbyKicked_t pCallback)
	{
		if (Platform.Current.AllowDebug) Debug.Log (String.Concat (new object[]{ "[",LobbyKicked_t.k_iCallback,
			" - LobbyKicked] - " , pCallback.m_ulSteamIDLobby , " -- " , pCallback.m_ulSteamIDAdmin , " -- " , pCallback.m_bKickedDueToDisconnect }));

		// m_Lobby keeps its value here; clearing it is left to the receiver, for example through
		// LeaveLobby.
		if(m_NetworkReceiver != null) m_NetworkReceiver.OnLobbyKicked ( pCallback );
	}


	private void OnLobbyCreated (LobbyCreated_t pCallback, bool bIOFailure, SteamAPICall_t apiCall)
	{
		if (Platform.Current.AllowDebug) Debug.Log (String.Concat (new object[] {"[",LobbyCreated_t.k_iCallback,
			" - LobbyCreated] - " , pCallback.m_eResult , " -- " , pCallback.m_ulSteamIDLobby }));

		// Assigned from the result whatever m_eResult and bIOFailure report, and before the
		// receiver runs. The receiver can therefore already use the parameterless lobby methods.
		m_Lobby = (CSteamID)pCallback.m_ulSteamIDLobby;
		if(m_NetworkReceiver != null) m_NetworkReceiver.OnLobbyCreated(pCallback,bIOFailure); 

	}

	private void OnFavoritesListAccountsUpdated (FavoritesListAccountsUpdated_t pCallback)
	{
		if (Platform.Current.AllowDebug) Debug.Log (String.Concat (new object[]{"[",FavoritesListAccountsUpdated_t.k_iCallback,
			" - FavoritesListAccountsUpdated] - " , pCallback.m_eResult }));

		if(m_NetworkReceiver != null) m_NetworkReceiver.OnFavoritesListAccountsUpdated ( pCallback );
	}

	private void OnGameLobbyJoinRequested (GameLobbyJoinRequested_t pCallback)
	{
		if (Platform.Current.AllowDebug) Debug.Log ("User " + pCallback.m_steamIDFriend + " - invite you to lobby: " + pCallback.m_steamIDLobby );

		if (m_NetworkReceiver != null)
			m_NetworkReceiver.OnGameLobbyJoinRequested (pCallback);
	}

	// P2P NETWORK

	private void OnP2PSessionRequest( P2PSessionRequest_t pCallback ) 
	{
		if (Platform.Current.AllowDebug) Debug.Log ("[" + P2PSessionRequest_t.k_iCallback +
			" - P2PSessionRequest] - " + pCallback.m_steamIDRemote );

		// Sessions are not accepted here. The receiver has to call AcceptP2PSessionWithUser for
		// packets to flow.
		if (m_NetworkReceiver != null) m_NetworkReceiver.OnP2PSessionRequest ( pCallback );
	}

	private void OnP2PSessionConnectFail( P2PSessionConnectFail_t pCallback ) 
	{
		if (Platform.Current.AllowDebug) Debug.Log ("[" + P2PSessionConnectFail_t.k_iCallback + 
			" - P2PSessionConnectFail] - " + pCallback.m_steamIDRemote + " -- " + pCallback.m_eP2PSessionError);

		if (m_NetworkReceiver != null) m_NetworkReceiver.OnP2PSessionConnectFail ( pCallback );
	}

	/// <summary>
	/// Only logged; socket status changes are not forwarded to the receiver.
	/// </summary>
	private void OnSocketStatusCallback( SocketStatusCallback_t pCallback ) 
	{
		if (Platform.Current.AllowDebug) Debug.Log ("[" + SocketStatusCallback_t.k_iCallback +
			" - SocketStatusCallback] - " + pCallback.m_hSocket + " -- " + pCallback.m_hListenSocket + " -- " + pCallback.m_steamIDRemote + " -- " +
			pCallback.m_eSNetSocketState);
	}


}
