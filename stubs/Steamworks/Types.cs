// Stand-in for the Steamworks API's ids, enums, callback structs and callback registration.
using System;

namespace Steamworks
{
	public struct CSteamID
	{
		public ulong m_SteamID;
		public static readonly CSteamID Nil = new CSteamID();
		public CSteamID(ulong id) { m_SteamID = id; }
		/// <summary>
		/// Any nonzero id counts as valid in this stub, whereas Steamworks.NET's IsValid also
		/// rejects ids whose account type or universe is invalid.
		/// </summary>
		public bool IsValid() { return m_SteamID != 0; }
		/// <summary>Lobby ids carry the chat account type (7) in bits 52 to 55.</summary>
		public bool IsLobby() { return ((m_SteamID >> 52) & 0xF) == 7; }
		public static explicit operator CSteamID(ulong id) { return new CSteamID(id); }
		public static bool operator ==(CSteamID a, CSteamID b) { return a.m_SteamID == b.m_SteamID; }
		public static bool operator !=(CSteamID a, CSteamID b) { return a.m_SteamID != b.m_SteamID; }
		public override bool Equals(object o) { return o is CSteamID id && id == this; }
		public override int GetHashCode() { return m_SteamID.GetHashCode(); }
		public override string ToString() { return m_SteamID.ToString(); }
	}

	public struct AppId_t
	{
		public uint m_AppId;
		public AppId_t(uint id) { m_AppId = id; }
	}

	public struct CGameID
	{
		public ulong m_GameID;
		public CGameID(AppId_t app) { m_GameID = app.m_AppId; }
		public static explicit operator ulong(CGameID id) { return id.m_GameID; }
	}

	public struct SteamAPICall_t { public ulong m_SteamAPICall; }
	public struct SteamLeaderboard_t { public ulong m_SteamLeaderboard; }
	public struct SteamLeaderboardEntries_t { public ulong m_SteamLeaderboardEntries; }

	public enum EResult { k_EResultOK = 1, k_EResultFail = 2, k_EResultNoConnection = 3, k_EResultInvalidParam = 8, k_EResultAccessDenied = 15, k_EResultTimeout = 16, k_EResultLimitExceeded = 25 }
	public enum ELobbyType { k_ELobbyTypePrivate = 0, k_ELobbyTypeFriendsOnly = 1, k_ELobbyTypePublic = 2 }
	public enum ELobbyDistanceFilter { k_ELobbyDistanceFilterDefault = 1 }
	public enum EChatRoomEnterResponse { k_EChatRoomEnterResponseSuccess = 1, k_EChatRoomEnterResponseDoesntExist = 2, k_EChatRoomEnterResponseNotAllowed = 3, k_EChatRoomEnterResponseFull = 4 }
	public enum EChatMemberStateChange { k_EChatMemberStateChangeEntered = 1, k_EChatMemberStateChangeLeft = 2, k_EChatMemberStateChangeDisconnected = 4, k_EChatMemberStateChangeKicked = 8 }
	public enum EP2PSend { k_EP2PSendUnreliable = 0, k_EP2PSendReliable = 2 }
	public enum EP2PSessionError { k_EP2PSessionErrorTimeout = 4 }
	public enum ELeaderboardUploadScoreMethod { k_ELeaderboardUploadScoreMethodKeepBest = 1, k_ELeaderboardUploadScoreMethodForceUpdate = 2 }
	public enum ELeaderboardDataRequest { k_ELeaderboardDataRequestGlobalAroundUser = 1 }
	public enum EVoiceResult { k_EVoiceResultOK = 0, k_EVoiceResultNotRecording = 2, k_EVoiceResultNoData = 3, k_EVoiceResultBufferTooSmall = 4 }

	public struct FavoritesListChanged_t { public const int k_iCallback = 502; public uint m_nIP, m_nQueryPort, m_nConnPort, m_nAppID, m_nFlags; public bool m_bAdd; public uint m_unAccountId; }
	public struct LobbyInvite_t { public const int k_iCallback = 503; public ulong m_ulSteamIDUser, m_ulSteamIDLobby, m_ulGameID; }
	public struct LobbyEnter_t { public const int k_iCallback = 504; public ulong m_ulSteamIDLobby; public uint m_rgfChatPermissions; public bool m_bLocked; public uint m_EChatRoomEnterResponse; }
	public struct LobbyDataUpdate_t { public ulong m_ulSteamIDLobby, m_ulSteamIDMember; public byte m_bSuccess; }
	public struct LobbyChatUpdate_t { public ulong m_ulSteamIDLobby, m_ulSteamIDUserChanged; public uint m_rgfChatMemberStateChange; }
	public struct LobbyChatMsg_t { public const int k_iCallback = 507; public ulong m_ulSteamIDLobby, m_ulSteamIDUser; public byte m_eChatEntryType; public uint m_iChatID; }
	public struct LobbyGameCreated_t { public const int k_iCallback = 509; public ulong m_ulSteamIDLobby, m_ulSteamIDGameServer; public uint m_unIP; public ushort m_usPort; }
	public struct LobbyMatchList_t { public const int k_iCallback = 510; public uint m_nLobbiesMatching; }
	public struct LobbyKicked_t { public const int k_iCallback = 512; public ulong m_ulSteamIDLobby, m_ulSteamIDAdmin; public byte m_bKickedDueToDisconnect; }
	public struct LobbyCreated_t { public const int k_iCallback = 513; public EResult m_eResult; public ulong m_ulSteamIDLobby; }
	public struct FavoritesListAccountsUpdated_t { public const int k_iCallback = 516; public EResult m_eResult; }
	public struct GameOverlayActivated_t { public byte m_bActive; }
	public struct GameLobbyJoinRequested_t { public CSteamID m_steamIDLobby, m_steamIDFriend; }
	public struct P2PSessionRequest_t { public const int k_iCallback = 1202; public CSteamID m_steamIDRemote; }
	public struct P2PSessionConnectFail_t { public const int k_iCallback = 1203; public CSteamID m_steamIDRemote; public byte m_eP2PSessionError; }
	public struct SocketStatusCallback_t { public const int k_iCallback = 1201; public uint m_hSocket, m_hListenSocket; public CSteamID m_steamIDRemote; public int m_eSNetSocketState; }
	public struct UserStatsReceived_t { public ulong m_nGameID; public EResult m_eResult; }
	public struct UserStatsStored_t { public ulong m_nGameID; public EResult m_eResult; }
	public struct UserAchievementStored_t { public ulong m_nGameID; public string m_rgchAchievementName; public uint m_nCurProgress, m_nMaxProgress; }
	public struct LeaderboardFindResult_t { public SteamLeaderboard_t m_hSteamLeaderboard; public byte m_bLeaderboardFound; }
	public struct LeaderboardScoresDownloaded_t { public SteamLeaderboard_t m_hSteamLeaderboard; public SteamLeaderboardEntries_t m_hSteamLeaderboardEntries; public int m_cEntryCount; }
	public struct LeaderboardScoreUploaded_t { public byte m_bSuccess; public SteamLeaderboard_t m_hSteamLeaderboard; public int m_nScore; public byte m_bScoreChanged; public int m_nGlobalRankNew, m_nGlobalRankPrevious; }
	public struct GlobalStatsReceived_t { public ulong m_nGameID; public EResult m_eResult; }
	public struct LeaderboardEntry_t { public CSteamID m_steamIDUser; public int m_nGlobalRank, m_nScore; }

	/// <summary>A handler for every callback of type T, called from SteamAPI.RunCallbacks.</summary>
	public sealed class Callback<T>
	{
		public delegate void DispatchDelegate(T param);
		readonly DispatchDelegate handler;
		Callback(DispatchDelegate handler) { this.handler = handler; }

		public static Callback<T> Create(DispatchDelegate func)
		{
			var callback = new Callback<T>(func);
			// Nothing in this class removes the registration, whereas Steamworks.NET's Callback
			// also offers Unregister and Dispose to stop the calls.
			SteamAPI.callbacks.Add((typeof(T), o => callback.handler((T)o)));
			return callback;
		}
	}

	/// <summary>The handler for the answer to one API call, the one last passed to Set.</summary>
	public sealed class CallResult<T>
	{
		public delegate void APIDispatchDelegate(T param, bool bIOFailure, SteamAPICall_t hSteamAPICall);
		readonly APIDispatchDelegate handler;
		ulong current;
		CallResult(APIDispatchDelegate handler) { this.handler = handler; }

		public static CallResult<T> Create(APIDispatchDelegate func) { return new CallResult<T>(func); }

		public void Set(SteamAPICall_t hAPICall)
		{
			current = hAPICall.m_SteamAPICall;
			SteamAPI.results[current] = o =>
			{
				if (current != hAPICall.m_SteamAPICall)
					return;
				current = 0;
				// The I/O failure flag is always false here, whereas Steamworks.NET passes the
				// flag the Steam client reports for the call.
				handler((T)o, false, hAPICall);
			};
		}
	}
}
