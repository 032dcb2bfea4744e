/// <summary>
/// Three enums name the play mode, the platform and the skin.
/// </summary>
public enum GameMode
{
	SinglePlayer,
	LocalMultiplayer,
	NetworkMultiplayer
}

public enum GamePlatform
{
	SteamPC
}

public enum GameSkin
{
	Normal
}
