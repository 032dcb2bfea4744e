/// <summary>
/// Where the online client stands, from searching for a lobby to leaving it.
/// </summary>
public enum ClientState
{
	None,
	SearchingLobby,
	CreatingLobby,
	CreatingPrivateLobby,
	EnteringLobby,
	WaitingForLoadScene,
	WaitingForOponent,
	WaitingForReady,
	Presentation,
	Connecting,
	Connected,
	RestartingConnection,
	RestartingScene,
	WarmUp,
	Playing,
	Died,
	WaitingForEnd,
	LeavingLobby
}
