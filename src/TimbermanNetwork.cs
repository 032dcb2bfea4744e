/*
 * Enumerations for networked play: the game mode sizes, how a player died, the kinds of message,
 * and which side a player occupies.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public enum TimbermillGameMode
{
        None,
        FourPlayers,
        EightPlayers
}
public enum TimbermanDeadType
{
        ByBranch,
        ByFallingBranch,
        ByPoints
}
public enum TimbermanNetworkMessage
{
        Connect,
        StartGame,
        PlayerUpdate,
        PlayerDead,
        Ping,
        VoiceChatPing,
        VoiceChatData
}
public enum TimbermanPlayer
{
        Left,
        Right
}
