/*
 * A delegate that takes a LobbyTimerType, which names one of three lobby timers.
 */
using UnityEngine;

public delegate void OnLobbyTimer(LobbyTimerType type);
public enum LobbyTimerType
{
    Search, 
    Kick, 
    Wait
}
