/*
 * Keeps one VoiceChatMember child object per lobby member, keyed by the 64-bit Steam id, and syncs
 * recording, sending and talking indicators with the lobby on every frame. AddMember and
 * RemoveMember create and tear down entries. Update drops every entry once no lobby exists, and
 * re-applies each member's mute state when the local voice-chat setting flips. It records only
 * while that setting is on, a lobby exists and more than one member is known. Captured voice is
 * sent unreliably at most once per sendInterval, and received voice reaches the sender's member
 * only while that member's audio is enabled.
 */
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

/// <summary>
/// Voice chat in the lobby and the match: a VoiceChatMember per lobby member plays what that member
/// sends; while voice chat is on, what is recorded goes to the other members. The avatar slots show
/// who is talking.
/// </summary>
public class VoiceChatManager : MonoBehaviour
{
	public static VoiceChatManager Instance;

	public MultiplayerManager multiplayerManager;
	public float sendInterval = 0.1f;

	private Dictionary<ulong, VoiceChatMember> members = new Dictionary<ulong, VoiceChatMember>();
	private byte[] voiceBuffer = new byte[8192];
	private bool recording;
	private bool voiceChatEnabled = true;
	private float nextSendTime;

	void Awake()
	{
		Instance = this;
	}

	public void AddMember(CSteamID steamID)
	{
		// A second call for the same id does nothing, so the member created first keeps its
		// settings.
		if (members.ContainsKey(steamID.m_SteamID))
		{
			return;
		}
		var member = new GameObject("VoiceChatMember " + steamID.m_SteamID).AddComponent<VoiceChatMember>();
		member.transform.parent = transform;
		member.Configure(steamID, GameEngine.Instance.VoiceChatEnabled);
		members[steamID.m_SteamID] = member;
	}

	public void RemoveMember(CSteamID steamID, bool closeSession)
	{
		VoiceChatMember member;
		if (members.TryGetValue(steamID.m_SteamID, out member))
		{
			// Cleanup runs before the object is destroyed so the member can release what it holds
			// while it still exists.
			member.Cleanup();
			Destroy(member.gameObject);
			members.Remove(steamID.m_SteamID);
		}
		if (closeSession)
		{
			SteamNetworking.CloseP2PSessionWithUser(steamID);
		}
	}

	public void OnVoiceChatDataReceived(VoiceChatDataMessage message)
	{
		VoiceChatMember member;
		if (members.TryGetValue(message.clientID.m_SteamID, out member) && member.audioSourceEnabled)
		{
			member.OnVoiceDataReceived(message.voiceChatData, message.bytesWritten);
		}
	}

	/// <summary>
	/// A member turned voice chat on or off: that member is muted or heard, and its slot shows it.
	/// </summary>
	public void OnVoiceChatRemoteChanged(CSteamID steamID, bool enabled)
	{
		VoiceChatMember member;
		if (members.TryGetValue(steamID.m_SteamID, out member))
		{
			member.SetAudioEnabled(enabled);
		}
		multiplayerManager.UpdateVoiceChatEnabled(steamID, enabled);
	}

	void Update()
	{
		bool inLobby = multiplayerManager.SteamNetwork != null && multiplayerManager.SteamNetwork.IsLobbyExist;
		if (!inLobby)
		{
			// The keys are copied first because RemoveMember removes entries from the dictionary
			// being walked.
			foreach (var id in new List<ulong>(members.Keys))
			{
				RemoveMember(new CSteamID(id), false);
			}
		}

		if (voiceChatEnabled != GameEngine.Instance.VoiceChatEnabled)
		{
			voiceChatEnabled = GameEngine.Instance.VoiceChatEnabled;
			foreach (var member in members.Values)
			{
				member.SetAudioEnabled(multiplayerManager.GetPlayerVoiceChatEnabled(member.clientID));
			}
		}

		// With one member or none nothing is recorded, so a player alone in a lobby sends no
		// voice.
		bool record = voiceChatEnabled && inLobby && members.Count > 1;
		if (record != recording)
		{
			recording = record;
			if (recording)
			{
				SteamUser.StartVoiceRecording();
			}
			else
			{
				SteamUser.StopVoiceRecording();
			}
		}
		// Unscaled time keeps sending while Time.timeScale is zero; with sendInterval 0.1 at most
		// about ten packets go out per second.
		if (recording && Time.unscaledTime >= nextSendTime)
		{
			nextSendTime = Time.unscaledTime + sendInterval;
			SendRecordedVoice();
		}

		foreach (var member in members.Values)
		{
			bool talking = member.isTalking;
			multiplayerManager.ShowVoiceAnimation(member.clientID, talking);
			multiplayerManager.SetVoiceChatListening(member.clientID, talking);
		}
	}

	private void SendRecordedVoice()
	{
		uint written;
		// A failed read or zero bytes ends here, so no empty packet is ever sent.
		if (SteamUser.GetVoice(true, voiceBuffer, (uint)voiceBuffer.Length, out written) != EVoiceResult.k_EVoiceResultOK || written == 0)
		{
			return;
		}
		multiplayerManager.SendP2PPacketUnreliable(new VoiceChatDataMessage(SteamUser.GetSteamID(), voiceBuffer, written));
		VoiceChatMember self;
		// The local player's own entry, if present, is told that a packet went out.
		if (members.TryGetValue(SteamUser.GetSteamID().m_SteamID, out self))
		{
			self.OnRecordedVoiceSended();
		}
	}
}
