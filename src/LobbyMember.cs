/*
 * Holds one lobby player's Steam ID, ids, name, ready and alive state, scores and voice chat
 * choice, plus a copy constructor and combined status checks.
 */
using UnityEngine;

public class LobbyMember : System.Object
{
    public Steamworks.CSteamID steamID; // Steam ID
    
	public int playerId; // player ID

    public int lumberId = -1;
    public string name = "unknown";
    
    public bool isReady;
    
    public int bestScore;
    public int rank;
    public int skill;

    public bool isValid = true;

    public bool isDead;

    public bool voiceChat = true;

	public LobbyMember()
	{
        isValid = true;
		isDead = false;
	}

	/// <summary>
	/// Copies each field of source, one by one, into the new member.
	/// </summary>
	public LobbyMember(LobbyMember source)
	{
        playerId = source.playerId;
        steamID = source.steamID;
        lumberId = source.lumberId;
        name = source.name;
        isReady = source.isReady;
        bestScore = source.bestScore;
        rank = source.rank;
        skill = source.skill;
        isValid = source.isValid;
		isDead = source.isDead;
        voiceChat = source.voiceChat;
    }

	/// <summary>
	/// Every check except ValidSteamID also requires isValid and a valid Steam ID, so a member with
	/// an invalid ID never counts as alive or ready.
	/// </summary>
	public bool ValidAliveReady
	{
		get { return isValid && isReady && !isDead && steamID.IsValid(); }
	}

	public bool Alive
	{
		get { return isValid && !isDead && steamID.IsValid(); }
	}

    public bool ValidReady
    {
        get { return isValid && isReady && steamID.IsValid(); }
    }

    public bool ValidNotReady
    {
        get { return isValid && !isReady && steamID.IsValid(); }
    }

    public bool ValidSteamID
    {
        get { return steamID.IsValid(); }
    }
}
