using System.Collections.Generic;
using Steamworks;
using UnityEngine;
using Xunit;

public class MessageAndTimerTests
{
	[Fact]
	public void LobbyTimerFiresOnceAfterItsTimeout()
	{
		Engine.Reset();
		var fired = new List<LobbyTimerType>();
		var timer = new LobbyTimer(LobbyTimerType.Kick, 2, t => fired.Add(t));
		Engine.Frame(0.25f);
		timer.Start();
		for (int i = 0; i < 6; i++)
		{
			Engine.Frame(0.25f);
			timer.Tick();
		}
		Assert.Empty(fired);
		for (int i = 0; i < 10; i++)
		{
			Engine.Frame(0.25f);
			timer.Tick();
		}
		Assert.Equal(new[] { LobbyTimerType.Kick }, fired);
		Assert.False(timer.IsActive());
	}

	[Fact]
	public void MessagesReadBackAsWritten()
	{
		var update = BaseServerMessage.ReadMessage<PlayerUpdateMessage>(new PlayerUpdateMessage(new byte[] { 1, 0, 1 }, new byte[] { 1, 1, 2 }).ToBytes());
		Assert.Equal(TimbermanNetworkMessage.PlayerUpdate, update.GetMessageType());
		Assert.Equal(new byte[] { 1, 0, 1 }, update.direction);
		Assert.Equal(new byte[] { 1, 1, 2 }, update.strength);

		var died = BaseServerMessage.ReadMessage<PlayerDiedMessage>(new PlayerDiedMessage(new byte[] { 0 }, new byte[] { 1 }, 76561198000000001, TimbermanDeadType.ByFallingBranch).ToBytes());
		Assert.Equal(TimbermanNetworkMessage.PlayerDead, died.GetMessageType());
		Assert.Equal(76561198000000001UL, died.steamID);
		Assert.Equal(TimbermanDeadType.ByFallingBranch, died.deadType);
		Assert.Equal(new byte[] { 0 }, died.direction);
		Assert.Equal(new byte[] { 1 }, died.strength);

		var voice = BaseServerMessage.ReadMessage<VoiceChatDataMessage>(new VoiceChatDataMessage(new CSteamID(7), new byte[] { 9, 8, 7, 6 }, 3).ToBytes());
		Assert.Equal(7UL, voice.clientID.m_SteamID);
		Assert.Equal(3u, voice.bytesWritten);
		Assert.Equal(new byte[] { 9, 8, 7 }, voice.voiceChatData);
	}
}
