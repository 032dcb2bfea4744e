// Stand-in for the Steamworks API's static interfaces (client, user, friends, utils, matchmaking, P2P,
// stats, leaderboards, remote storage). Work is done in the shared folder of Store.cs; callbacks and
// call results reach the game only from SteamAPI.RunCallbacks.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Steamworks
{
	public static class SteamAPI
	{
		internal static List<(Type type, Action<object> handler)> callbacks = new List<(Type, Action<object>)>();
		internal static Dictionary<ulong, Action<object>> results = new Dictionary<ulong, Action<object>>();
		internal static State view = new State();
		internal static Queue<Packet> received = new Queue<Packet>();
		internal static ulong me;
		internal static string name;
		internal static bool initialized;
		internal static double overlayCloseAt = -1;
		static double nextCheck;
		static ulong lastCall;

		static double Now { get { return UnityEngine.Time.realtimeSinceStartup; } }

		/// <summary>
		/// Signs in the user STEAM_STANDIN_USER (default 1) named STEAM_STANDIN_NAME (default "Player"). A
		/// number below 2^32 is an account number, made a 64-bit id as Steam does for individual accounts.
		/// </summary>
		public static bool Init()
		{
			var env = Environment.GetEnvironmentVariables();
			Store.dir = env["STEAM_STANDIN_DIR"] as string ?? Path.Combine(Path.GetTempPath(), "steam-standin");
			if (!ulong.TryParse(env["STEAM_STANDIN_USER"] as string ?? "1", out me) || me == 0)
				return false;
			if (me <= uint.MaxValue)
				me += 76561197960265728UL;
			name = env["STEAM_STANDIN_NAME"] as string ?? "Player";
			Directory.CreateDirectory(Store.dir);
			Store.Update(s => s.users[me] = new SignedIn { pid = Environment.ProcessId, name = name });
			initialized = true;
			return true;
		}

		public static void RunCallbacks()
		{
			if (!initialized)
				return;
			var state = Store.Read();
			view = state;
			bool check = Now >= nextCheck, overlay = overlayCloseAt >= 0 && Now >= overlayCloseAt;
			if (!check && !overlay && !state.inbox.ContainsKey(me) && !state.packets.ContainsKey(me))
				return;
			List<Message> messages = null;
			List<Packet> packets = null;
			Store.Update(s =>
			{
				if (check)
					foreach (var user in s.users.Where(u => !Running(u.Value.pid)).Select(u => u.Key).ToList())
						s.SignOut(user, EChatMemberStateChange.k_EChatMemberStateChangeDisconnected);
				if (overlay)
					s.Post(me, new GameOverlayActivated_t { m_bActive = 0 });
				messages = State.Take(s.inbox, me);
				packets = State.Take(s.packets, me);
			});
			if (check)
				nextCheck = Now + 1;
			if (overlay)
				overlayCloseAt = -1;
			foreach (var p in packets)
				received.Enqueue(p);
			foreach (var m in messages)
				Dispatch(m);
		}

		public static void Shutdown()
		{
			if (!initialized)
				return;
			Store.Update(s => s.SignOut(me, EChatMemberStateChange.k_EChatMemberStateChangeLeft));
			initialized = false;
		}

		static bool Running(int pid)
		{
			try
			{
				return !Process.GetProcessById(pid).HasExited;
			}
			catch (ArgumentException)
			{
				return false;
			}
		}

		static void Dispatch(Message m)
		{
			var type = typeof(SteamAPI).Assembly.GetType("Steamworks." + m.type);
			var payload = JsonSerializer.Deserialize(m.json, type, Store.Json);
			try
			{
				if (m.handle != 0)
				{
					if (results.TryGetValue(m.handle, out var handler))
					{
						results.Remove(m.handle);
						handler(payload);
					}
					return;
				}
				foreach (var c in callbacks.ToArray())
					if (c.type == type)
						c.handler(payload);
			}
			catch (Exception e)
			{
				UnityEngine.Debug.LogException(e);
			}
		}

		internal static SteamAPICall_t NewCall() { return new SteamAPICall_t { m_SteamAPICall = ++lastCall }; }

		internal static void Post<T>(T payload, SteamAPICall_t call = default(SteamAPICall_t))
		{
			Store.Update(s => s.Post(me, payload, call));
		}

		internal static void Reset()
		{
			callbacks = new List<(Type, Action<object>)>();
			results = new Dictionary<ulong, Action<object>>();
			view = new State();
			received = new Queue<Packet>();
			initialized = false;
			overlayCloseAt = -1;
			nextCheck = 0;
			SteamMatchmaking.Reset();
			SteamUser.Reset();
			SteamUserStats.Reset();
		}
	}

	public static class SteamUtils
	{
		/// <summary>
		/// Always app id 1 here; Steam returns the id of the running app.
		/// </summary>
		public static AppId_t GetAppID() { return new AppId_t(1); }

		/// <summary>A 64x64 image derived from the user's id: a mirrored 8x8 pattern in the user's colour.</summary>
		public static bool GetImageRGBA(int iImage, byte[] pubDest, int nDestBufferSize)
		{
			if (iImage <= 0 || nDestBufferSize < 64 * 64 * 4)
				return false;
			ulong hash = (ulong)iImage * 0x9E3779B97F4A7C15UL;
			byte[] on = { (byte)(60 + (hash >> 8) % 180), (byte)(60 + (hash >> 16) % 180), (byte)(60 + (hash >> 24) % 180) };
			for (int y = 0; y < 64; y++)
				for (int x = 0; x < 64; x++)
				{
					int cx = x / 8 < 4 ? x / 8 : 7 - x / 8;
					bool lit = ((hash >> (32 + (y / 8) * 4 + cx)) & 1) != 0;
					int i = (y * 64 + x) * 4;
					for (int c = 0; c < 3; c++)
						pubDest[i + c] = lit ? on[c] : (byte)230;
					pubDest[i + 3] = 255;
				}
			return true;
		}
	}

	public static class SteamUser
	{
		const int VoiceRate = 11025;
		static byte[] mic;
		static bool recording;
		static double recordStart;
		static long taken;

		public static CSteamID GetSteamID() { return new CSteamID(SteamAPI.me); }

		/// <summary>Records from the 16-bit mono PCM file STEAM_STANDIN_MIC (11025 Hz, looped); no file is silence.</summary>
		public static void StartVoiceRecording()
		{
			var path = Environment.GetEnvironmentVariable("STEAM_STANDIN_MIC");
			mic = path != null && File.Exists(path) ? File.ReadAllBytes(path) : null;
			recording = true;
			recordStart = UnityEngine.Time.realtimeSinceStartup;
			taken = 0;
		}

		public static void StopVoiceRecording() { recording = false; }

		static long Pending { get { return recording && mic != null && mic.Length > 1 ? ((long)((UnityEngine.Time.realtimeSinceStartup - recordStart) * VoiceRate) * 2 - taken) : 0; } }

		public static EVoiceResult GetAvailableVoice(out uint pcbCompressed)
		{
			pcbCompressed = (uint)Math.Max(0, Pending);
			return !recording ? EVoiceResult.k_EVoiceResultNotRecording : pcbCompressed == 0 ? EVoiceResult.k_EVoiceResultNoData : EVoiceResult.k_EVoiceResultOK;
		}

		/// <summary>Compression is the identity: the bytes given are the recorded samples.</summary>
		public static EVoiceResult GetVoice(bool bWantCompressed, byte[] pDestBuffer, uint cbDestBufferSize, out uint nBytesWritten)
		{
			var result = GetAvailableVoice(out var available);
			nBytesWritten = 0;
			if (result != EVoiceResult.k_EVoiceResultOK)
				return result;
			nBytesWritten = Math.Min(available, cbDestBufferSize) & ~1u;
			for (int i = 0; i < nBytesWritten; i++)
				pDestBuffer[i] = mic[(taken + i) % (mic.Length & ~1)];
			taken += nBytesWritten;
			return EVoiceResult.k_EVoiceResultOK;
		}

		/// <summary>
		/// nDesiredSampleRate is ignored and the bytes are copied unchanged, so the output keeps
		/// the 11025 Hz of the recorded file; Steam decodes compressed voice into PCM at the
		/// requested rate.
		/// </summary>
		public static EVoiceResult DecompressVoice(byte[] pCompressed, uint cbCompressed, byte[] pDestBuffer, uint cbDestBufferSize, out uint nBytesWritten, uint nDesiredSampleRate)
		{
			nBytesWritten = Math.Min(cbCompressed, cbDestBufferSize);
			Array.Copy(pCompressed, pDestBuffer, nBytesWritten);
			return cbCompressed > cbDestBufferSize ? EVoiceResult.k_EVoiceResultBufferTooSmall : EVoiceResult.k_EVoiceResultOK;
		}

		internal static void Reset()
		{
			recording = false;
			mic = null;
		}
	}

	public static class SteamFriends
	{
		public static string GetPersonaName() { return SteamAPI.name; }

		/// <summary>The image handle is the user's id folded to a positive int.</summary>
		public static int GetMediumFriendAvatar(CSteamID steamIDFriend)
		{
			return steamIDFriend.IsValid() ? (int)(steamIDFriend.m_SteamID % int.MaxValue) + 1 : 0;
		}

		/// <summary>
		/// The dialog name is ignored and only the overlay open and close callbacks are raised;
		/// Steam opens the named dialog.
		/// </summary>
		public static void ActivateGameOverlay(string pchDialog) { OpenOverlay(); }

		/// <summary>
		/// Every other signed-in user of the folder who is not in the lobby and has not left it receives
		/// the invitation as a join request.
		/// </summary>
		public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
		{
			OpenOverlay();
			// Steam only opens a dialog in which the user chooses friends to invite; here the
			// request goes out at once without a choice.
			Store.Update(s =>
			{
				s.lobbies.TryGetValue(steamIDLobby.m_SteamID, out var lobby);
				foreach (var user in s.users.Keys.Where(u => u != SteamAPI.me && (lobby == null || !lobby.members.Contains(u) && !lobby.left.Contains(u))))
					s.Post(user, new GameLobbyJoinRequested_t { m_steamIDLobby = steamIDLobby, m_steamIDFriend = new CSteamID(SteamAPI.me) });
			});
			Console.WriteLine("[Steam] Invitation sent to lobby " + steamIDLobby + " (a friend can also start with +connect_lobby " + steamIDLobby + ")");
		}

		/// <summary>The overlay opens now and closes about a second later.</summary>
		static void OpenOverlay()
		{
			SteamAPI.Post(new GameOverlayActivated_t { m_bActive = 1 });
			SteamAPI.overlayCloseAt = UnityEngine.Time.realtimeSinceStartup + 1;
		}
	}

	public static class SteamMatchmaking
	{
		static List<ulong> lobbyList = new List<ulong>();
		static string nearKey;
		static int nearValue;

		internal static void Reset()
		{
			lobbyList = new List<ulong>();
			nearKey = null;
		}

		static Lobby Find(CSteamID lobby)
		{
			return SteamAPI.view.lobbies.TryGetValue(lobby.m_SteamID, out var l) ? l : null;
		}

		public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
		{
			var call = SteamAPI.NewCall();
			Store.Update(s =>
			{
				var lobby = new Lobby { id = 0x0170000000000000UL | ++s.lastId, owner = SteamAPI.me, type = eLobbyType, max = cMaxMembers };
				lobby.members.Add(SteamAPI.me);
				s.lobbies[lobby.id] = lobby;
				s.Post(SteamAPI.me, new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = lobby.id }, call);
				s.Post(SteamAPI.me, new LobbyEnter_t { m_ulSteamIDLobby = lobby.id, m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess });
			});
			return call;
		}

		/// <summary>Enters a lobby that exists, has room and is not private; the members see the entry.</summary>
		public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
		{
			var call = SteamAPI.NewCall();
			Store.Update(s =>
			{
				var response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
				if (!s.lobbies.TryGetValue(steamIDLobby.m_SteamID, out var lobby))
					response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
				else if (!lobby.members.Contains(SteamAPI.me))
				{
					if (lobby.members.Count >= lobby.max)
						response = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
					else if (lobby.type == ELobbyType.k_ELobbyTypePrivate)
						response = EChatRoomEnterResponse.k_EChatRoomEnterResponseNotAllowed;
					else
					{
						foreach (var m in lobby.members)
							s.Post(m, new LobbyChatUpdate_t { m_ulSteamIDLobby = lobby.id, m_ulSteamIDUserChanged = SteamAPI.me, m_rgfChatMemberStateChange = (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered });
						lobby.members.Add(SteamAPI.me);
					}
				}
				var enter = new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_EChatRoomEnterResponse = (uint)response };
				s.Post(SteamAPI.me, enter);
				s.Post(SteamAPI.me, enter, call);
			});
			return call;
		}

		public static void LeaveLobby(CSteamID steamIDLobby)
		{
			Store.Update(s =>
			{
				if (s.lobbies.TryGetValue(steamIDLobby.m_SteamID, out var lobby))
					s.Leave(lobby, SteamAPI.me, EChatMemberStateChange.k_EChatMemberStateChangeLeft);
			});
		}

		public static void AddRequestLobbyListNearValueFilter(string pchKeyToMatch, int nValueToBeCloseTo)
		{
			nearKey = pchKeyToMatch;
			nearValue = nValueToBeCloseTo;
		}

		/// <summary>
		/// Ignored here, so lobbies are not limited by distance as Steam limits them.
		/// </summary>
		public static void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter eLobbyDistanceFilter) { }

		/// <summary>Public lobbies with room, nearest first by the near-value filter; filters are cleared.</summary>
		public static SteamAPICall_t RequestLobbyList()
		{
			var call = SteamAPI.NewCall();
			string key = nearKey;
			int value = nearValue;
			nearKey = null;
			Store.Update(s =>
			{
				lobbyList = s.lobbies.Values
					.Where(l => l.type == ELobbyType.k_ELobbyTypePublic && l.members.Count < l.max)
					.OrderBy(l => key != null && l.data.TryGetValue(key, out var v) && long.TryParse(v, out var n) ? Math.Abs(n - value) : long.MaxValue)
					.ThenBy(l => l.id)
					.Select(l => l.id).ToList();
				s.Post(SteamAPI.me, new LobbyMatchList_t { m_nLobbiesMatching = (uint)lobbyList.Count }, call);
			});
			return call;
		}

		public static CSteamID GetLobbyByIndex(int iLobby)
		{
			return iLobby >= 0 && iLobby < lobbyList.Count ? new CSteamID(lobbyList[iLobby]) : CSteamID.Nil;
		}

		public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
		{
			var lobby = Find(steamIDLobby);
			return lobby != null && lobby.data.TryGetValue(pchKey, out var v) ? v : "";
		}

		/// <summary>Only the owner sets lobby data; a change reaches every member.</summary>
		public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
		{
			var lobby = Find(steamIDLobby);
			if (lobby == null || lobby.owner != SteamAPI.me)
				return false;
			if (lobby.data.TryGetValue(pchKey, out var old) && old == pchValue)
				return true;
			return Store.Update(s =>
			{
				if (!s.lobbies.TryGetValue(steamIDLobby.m_SteamID, out var l) || l.owner != SteamAPI.me)
					return false;
				l.data[pchKey] = pchValue;
				foreach (var m in l.members)
					s.Post(m, new LobbyDataUpdate_t { m_ulSteamIDLobby = l.id, m_ulSteamIDMember = l.id, m_bSuccess = 1 });
				return true;
			});
		}

		public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey)
		{
			var lobby = Find(steamIDLobby);
			return lobby != null && lobby.memberData.TryGetValue(steamIDUser.m_SteamID, out var data) && data.TryGetValue(pchKey, out var v) ? v : "";
		}

		/// <summary>Sets the caller's own member data; a change reaches every member.</summary>
		public static void SetLobbyMemberData(CSteamID steamIDLobby, string pchKey, string pchValue)
		{
			if (GetLobbyMemberData(steamIDLobby, new CSteamID(SteamAPI.me), pchKey) == pchValue && pchValue != "")
				return;
			Store.Update(s =>
			{
				if (!s.lobbies.TryGetValue(steamIDLobby.m_SteamID, out var l) || !l.members.Contains(SteamAPI.me))
					return;
				if (!l.memberData.TryGetValue(SteamAPI.me, out var data))
					l.memberData[SteamAPI.me] = data = new Dictionary<string, string>();
				data[pchKey] = pchValue;
				foreach (var m in l.members)
					s.Post(m, new LobbyDataUpdate_t { m_ulSteamIDLobby = l.id, m_ulSteamIDMember = SteamAPI.me, m_bSuccess = 1 });
			});
		}

		/// <summary>
		/// Counts any lobby in the last state read; Steam gives members only for a lobby the
		/// current user is in.
		/// </summary>
		public static int GetNumLobbyMembers(CSteamID steamIDLobby)
		{
			var lobby = Find(steamIDLobby);
			return lobby == null ? 0 : lobby.members.Count;
		}

		public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
		{
			var lobby = Find(steamIDLobby);
			return lobby != null && iMember >= 0 && iMember < lobby.members.Count ? new CSteamID(lobby.members[iMember]) : CSteamID.Nil;
		}

		public static CSteamID GetLobbyOwner(CSteamID steamIDLobby)
		{
			var lobby = Find(steamIDLobby);
			return lobby == null ? CSteamID.Nil : new CSteamID(lobby.owner);
		}

		public static bool SetLobbyType(CSteamID steamIDLobby, ELobbyType eLobbyType)
		{
			return Store.Update(s =>
			{
				if (!s.lobbies.TryGetValue(steamIDLobby.m_SteamID, out var l) || l.owner != SteamAPI.me)
					return false;
				l.type = eLobbyType;
				return true;
			});
		}
	}

	public static class SteamNetworking
	{
		/// <summary>Queues the bytes for the user; the first packet to a new peer raises P2PSessionRequest_t there.</summary>
		public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0)
		{
			// eP2PSendType and nChannel are ignored: every packet arrives whole and in order and
			// is read on any channel, while Steam limits unreliable packets to 1200 bytes, may
			// drop them and keeps channels apart.
			var data = new byte[cubData];
			Array.Copy(pubData, data, cubData);
			ulong to = steamIDRemote.m_SteamID, me = SteamAPI.me;
			return Store.Update(s =>
			{
				if (!s.users.ContainsKey(to))
					return false;
				if (!s.sessions.Contains(me + ">" + to))
				{
					if (!s.sessions.Contains(to + ">" + me))
						s.Post(to, new P2PSessionRequest_t { m_steamIDRemote = new CSteamID(me) });
					s.sessions.Add(me + ">" + to);
				}
				if (!s.packets.TryGetValue(to, out var list))
					s.packets[to] = list = new List<Packet>();
				list.Add(new Packet { from = me, data = data });
				return true;
			});
		}

		public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel = 0)
		{
			pcubMsgSize = SteamAPI.received.Count > 0 ? (uint)SteamAPI.received.Peek().data.Length : 0;
			return SteamAPI.received.Count > 0;
		}

		public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
		{
			pcubMsgSize = 0;
			psteamIDRemote = CSteamID.Nil;
			if (SteamAPI.received.Count == 0)
				return false;
			var packet = SteamAPI.received.Dequeue();
			pcubMsgSize = Math.Min(cubDest, (uint)packet.data.Length);
			Array.Copy(packet.data, pubDest, pcubMsgSize);
			psteamIDRemote = new CSteamID(packet.from);
			return true;
		}

		/// <summary>
		/// Returns true without effect, since sessions here open on the first packet; Steam drops a
		/// peer's packets until its session is accepted.
		/// </summary>
		public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote) { return true; }

		public static bool CloseP2PSessionWithUser(CSteamID steamIDRemote)
		{
			Store.Update(s =>
			{
				s.sessions.Remove(SteamAPI.me + ">" + steamIDRemote);
				s.sessions.Remove(steamIDRemote + ">" + SteamAPI.me);
			});
			return true;
		}
	}

	internal class Profile
	{
		public Dictionary<string, double> stats = new Dictionary<string, double>();
		public Dictionary<string, bool> achievements = new Dictionary<string, bool>();
	}

	/// <summary>Stats and achievements live in the user's subfolder; global stats are summed over every user.</summary>
	public static class SteamUserStats
	{
		static Profile profile;
		static Dictionary<string, double> globals;
		static Dictionary<ulong, List<LeaderboardEntry_t>> downloads = new Dictionary<ulong, List<LeaderboardEntry_t>>();

		internal static void Reset()
		{
			profile = null;
			globals = null;
			downloads = new Dictionary<ulong, List<LeaderboardEntry_t>>();
		}

		static Profile Load(string path)
		{
			return File.Exists(path) ? JsonSerializer.Deserialize<Profile>(File.ReadAllText(path), Store.Json) : new Profile();
		}

		static string ProfilePath { get { return Store.UserPath(SteamAPI.me, "stats.json"); } }
		static void Save() { Store.WriteAtomic(ProfilePath, JsonSerializer.Serialize(profile, Store.Json)); }
		static ulong GameId { get { return (ulong)new CGameID(SteamUtils.GetAppID()); } }

		static void Received()
		{
			profile = Load(ProfilePath);
			SteamAPI.Post(new UserStatsReceived_t { m_nGameID = GameId, m_eResult = EResult.k_EResultOK });
		}

		public static bool RequestCurrentStats()
		{
			Received();
			return true;
		}

		/// <summary>
		/// steamIDUser is ignored: the caller's own stats are loaded and announced as a callback,
		/// not as the returned call's result, whereas Steam loads that user's stats and delivers
		/// UserStatsReceived_t as the call result.
		/// </summary>
		public static SteamAPICall_t RequestUserStats(CSteamID steamIDUser)
		{
			Received();
			return SteamAPI.NewCall();
		}

		/// <summary>
		/// An unknown name reads as 0 and returns true; Steam returns false for a stat the app does
		/// not define or of another type.
		/// </summary>
		public static bool GetStat(string pchName, out int pData)
		{
			pData = 0;
			if (profile == null)
				return false;
			pData = (int)profile.stats.GetValueOrDefault(pchName);
			return true;
		}

		public static bool GetStat(string pchName, out float pData)
		{
			pData = 0;
			if (profile == null)
				return false;
			pData = (float)profile.stats.GetValueOrDefault(pchName);
			return true;
		}

		public static bool SetStat(string pchName, int nData) { return SetStat(pchName, (float)nData); }

		public static bool SetStat(string pchName, float fData)
		{
			if (profile == null)
				return false;
			profile.stats[pchName] = fData;
			return true;
		}

		public static bool StoreStats()
		{
			if (profile == null)
				return false;
			Save();
			SteamAPI.Post(new UserStatsStored_t { m_nGameID = GameId, m_eResult = EResult.k_EResultOK });
			return true;
		}

		public static bool ResetAllStats(bool bAchievementsToo)
		{
			var kept = profile ?? Load(ProfilePath);
			profile = new Profile();
			if (!bAchievementsToo)
				profile.achievements = kept.achievements;
			Save();
			return true;
		}

		public static bool GetAchievement(string pchName, out bool pbAchieved)
		{
			pbAchieved = profile != null && profile.achievements.GetValueOrDefault(pchName);
			return profile != null;
		}

		/// <summary>
		/// The change is saved and announced at once; Steam holds it in memory until StoreStats and
		/// raises UserAchievementStored_t after that.
		/// </summary>
		public static bool SetAchievement(string pchName)
		{
			if (profile == null)
				return false;
			profile.achievements[pchName] = true;
			Save();
			SteamAPI.Post(new UserAchievementStored_t { m_nGameID = GameId, m_rgchAchievementName = pchName });
			return true;
		}

		public static bool ClearAchievement(string pchName)
		{
			if (profile == null)
				return false;
			profile.achievements[pchName] = false;
			Save();
			return true;
		}

		public static bool IndicateAchievementProgress(string pchName, uint nCurProgress, uint nMaxProgress)
		{
			SteamAPI.Post(new UserAchievementStored_t { m_nGameID = GameId, m_rgchAchievementName = pchName, m_nCurProgress = nCurProgress, m_nMaxProgress = nMaxProgress });
			return true;
		}

		/// <summary>
		/// Steam returns the configured display texts; here "name" gives back the API name and any
		/// other key an empty string.
		/// </summary>
		public static string GetAchievementDisplayAttribute(string pchName, string pchKey)
		{
			return pchKey == "name" ? pchName : "";
		}

		/// <summary>
		/// nHistoryDays is ignored; the totals are sums of every user's saved stats at the time of
		/// the call.
		/// </summary>
		public static SteamAPICall_t RequestGlobalStats(int nHistoryDays)
		{
			var call = SteamAPI.NewCall();
			globals = new Dictionary<string, double>();
			foreach (var path in Directory.GetDirectories(Store.dir).Select(d => Path.Combine(d, "stats.json")).Where(File.Exists))
				foreach (var stat in Load(path).stats)
					globals[stat.Key] = globals.GetValueOrDefault(stat.Key) + stat.Value;
			SteamAPI.Post(new GlobalStatsReceived_t { m_nGameID = GameId, m_eResult = EResult.k_EResultOK }, call);
			return call;
		}

		public static bool GetGlobalStat(string pchStatName, out long pData)
		{
			pData = globals == null ? 0 : (long)globals.GetValueOrDefault(pchStatName);
			return globals != null;
		}

		public static bool GetGlobalStat(string pchStatName, out double pData)
		{
			pData = globals == null ? 0 : globals.GetValueOrDefault(pchStatName);
			return globals != null;
		}

		/// <summary>Finds the leaderboard with that name, or creates it.</summary>
		public static SteamAPICall_t FindLeaderboard(string pchLeaderboardName)
		{
			// Steam's FindLeaderboard reports m_bLeaderboardFound as 0 for an unknown name and
			// creates a board only through FindOrCreateLeaderboard; here any name is created.
			var call = SteamAPI.NewCall();
			Store.Update(s =>
			{
				if (!s.boards.TryGetValue(pchLeaderboardName, out var board))
					s.boards[pchLeaderboardName] = board = new Board { id = ++s.lastId };
				s.Post(SteamAPI.me, new LeaderboardFindResult_t { m_hSteamLeaderboard = new SteamLeaderboard_t { m_SteamLeaderboard = board.id }, m_bLeaderboardFound = 1 }, call);
			});
			return call;
		}

		/// <summary>Keep-best changes the entry only for a higher score; force-update always. Ranks come from sorting.</summary>
		public static SteamAPICall_t UploadLeaderboardScore(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardUploadScoreMethod eLeaderboardUploadScoreMethod, int nScore, int[] pScoreDetails, int cScoreDetailsCount)
		{
			var call = SteamAPI.NewCall();
			Store.Update(s =>
			{
				var result = new LeaderboardScoreUploaded_t { m_hSteamLeaderboard = hSteamLeaderboard, m_nScore = nScore };
				var board = s.boards.Values.FirstOrDefault(b => b.id == hSteamLeaderboard.m_SteamLeaderboard);
				if (board != null)
				{
					result.m_bSuccess = 1;
					result.m_nGlobalRankPrevious = board.Rank(SteamAPI.me);
					var entry = board.entries.Find(e => e.user == SteamAPI.me);
					// Keep-best counts a higher score as better whatever the board's sort order;
					// Steam compares by the leaderboard's sort method.
					bool better = entry == null || (eLeaderboardUploadScoreMethod == ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodForceUpdate ? nScore != entry.score : nScore > entry.score);
					if (better)
					{
						if (entry == null)
							board.entries.Add(entry = new Entry { user = SteamAPI.me });
						entry.score = nScore;
						entry.details = (pScoreDetails ?? new int[0]).Take(cScoreDetailsCount).ToArray();
					}
					result.m_bScoreChanged = (byte)(better ? 1 : 0);
					result.m_nGlobalRankNew = board.Rank(SteamAPI.me);
				}
				s.Post(SteamAPI.me, result, call);
			});
			return call;
		}

		/// <summary>The entries from the user's rank plus nRangeStart to the user's rank plus nRangeEnd.</summary>
		public static SteamAPICall_t DownloadLeaderboardEntries(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardDataRequest eLeaderboardDataRequest, int nRangeStart, int nRangeEnd)
		{
			// eLeaderboardDataRequest is ignored and the range is always relative to the caller's
			// rank, e.g. rank 5 with -2..2 gives ranks 3 to 7, clamped to the board; a caller with
			// no entry gets none, while Steam's global request uses absolute ranks.
			var call = SteamAPI.NewCall();
			var board = SteamAPI.view.boards.Values.FirstOrDefault(b => b.id == hSteamLeaderboard.m_SteamLeaderboard) ?? new Board();
			var sorted = board.Sorted();
			int rank = board.Rank(SteamAPI.me);
			var entries = new List<LeaderboardEntry_t>();
			for (int r = Math.Max(1, rank + nRangeStart); rank > 0 && r <= Math.Min(sorted.Count, rank + nRangeEnd); r++)
				entries.Add(new LeaderboardEntry_t { m_steamIDUser = new CSteamID(sorted[r - 1].user), m_nGlobalRank = r, m_nScore = sorted[r - 1].score });
			downloads[call.m_SteamAPICall] = entries;
			SteamAPI.Post(new LeaderboardScoresDownloaded_t { m_hSteamLeaderboard = hSteamLeaderboard, m_hSteamLeaderboardEntries = new SteamLeaderboardEntries_t { m_SteamLeaderboardEntries = call.m_SteamAPICall }, m_cEntryCount = entries.Count }, call);
			return call;
		}

		/// <summary>
		/// pDetails is never filled, whereas Steam copies up to cDetailsMax details into it.
		/// </summary>
		public static bool GetDownloadedLeaderboardEntry(SteamLeaderboardEntries_t hSteamLeaderboardEntries, int index, out LeaderboardEntry_t pLeaderboardEntry, int[] pDetails, int cDetailsMax)
		{
			pLeaderboardEntry = default(LeaderboardEntry_t);
			if (!downloads.TryGetValue(hSteamLeaderboardEntries.m_SteamLeaderboardEntries, out var list) || index < 0 || index >= list.Count)
				return false;
			pLeaderboardEntry = list[index];
			return true;
		}
	}

	/// <summary>Files in the user's subfolder of the shared folder.</summary>
	public static class SteamRemoteStorage
	{
		static string PathOf(string name) { return Store.UserPath(SteamAPI.me, Path.Combine("remote", name)); }

		public static bool FileExists(string pchFile) { return File.Exists(PathOf(pchFile)); }
		public static int GetFileSize(string pchFile) { return FileExists(pchFile) ? (int)new FileInfo(PathOf(pchFile)).Length : 0; }

		public static int FileRead(string pchFile, byte[] pvData, int cubDataToRead)
		{
			if (!FileExists(pchFile))
				return 0;
			var bytes = File.ReadAllBytes(PathOf(pchFile));
			int n = Math.Min(bytes.Length, cubDataToRead);
			Array.Copy(bytes, pvData, n);
			return n;
		}

		public static bool FileWrite(string pchFile, byte[] pvData, int cubData)
		{
			var path = PathOf(pchFile);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			var temp = path + ".tmp";
			using (var f = File.Create(temp))
				f.Write(pvData, 0, cubData);
			File.Move(temp, path, true);
			return true;
		}

		public static bool FileDelete(string pchFile)
		{
			if (!FileExists(pchFile))
				return false;
			File.Delete(PathOf(pchFile));
			return true;
		}
	}
}
