/*
 * Declares the handlers a receiver implements, one for each Steam lobby, favorites, invitation or
 * P2P event, and each takes that event's Steamworks callback struct.
 */
using Steamworks;

/// <summary>
/// Receives the Steam lobby, invitation and P2P callbacks that SteamNetwork forwards.
/// </summary>
public interface INetworkReceiver
{
	void OnFavoritesListChanged(FavoritesListChanged_t pCallback);
	void OnLobbyInvite(LobbyInvite_t pCallback);
	void OnLobbyEnter(LobbyEnter_t pCallback, EChatRoomEnterResponse enterStatus);
	void OnLobbyDataUpdate(LobbyDataUpdate_t pCallback);
	void OnLobbyChatUpdate(LobbyChatUpdate_t pCallback);
	void OnLobbyChatMsg(LobbyChatMsg_t pCallback);
	void OnLobbyGameCreated(LobbyGameCreated_t pCallback);
	/// <summary>
	/// bIOFailure is true when the Steam call result could not be delivered, and pCallback then
	/// holds no valid data.
	/// </summary>
	void OnLobbyMatchList(LobbyMatchList_t pCallback, bool bIOFailure);
	void OnLobbyKicked(LobbyKicked_t pCallback);
	void OnLobbyCreated(LobbyCreated_t pCallback, bool bIOFailure);
	void OnFavoritesListAccountsUpdated(FavoritesListAccountsUpdated_t pCallback);
	void OnGameLobbyJoinRequested(GameLobbyJoinRequested_t pCallback);
	void OnP2PSessionRequest(P2PSessionRequest_t pCallback);
	void OnP2PSessionConnectFail(P2PSessionConnectFail_t pCallback);
}
