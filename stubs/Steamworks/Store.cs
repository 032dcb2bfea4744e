// Stand-in for the Steam client's servers: the state that game processes on this machine share through
// one folder (STEAM_STANDIN_DIR). Every change is made under a lock and written whole, by rename.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Steamworks
{
	internal class Lobby
	{
		public ulong id, owner;
		public ELobbyType type;
		public int max;
		public List<ulong> members = new List<ulong>();
		/// <summary>Users who were members and left.</summary>
		public List<ulong> left = new List<ulong>();
		public Dictionary<string, string> data = new Dictionary<string, string>();
		public Dictionary<ulong, Dictionary<string, string>> memberData = new Dictionary<ulong, Dictionary<string, string>>();
	}

	/// <summary>A callback (handle 0) or the answer to the API call with that handle.</summary>
	internal class Message
	{
		public ulong handle;
		public string type;
		public string json;
	}

	internal class Packet
	{
		public ulong from;
		public byte[] data;
	}

	internal class Entry
	{
		public ulong user;
		public int score;
		public int[] details;
	}

	internal class Board
	{
		public ulong id;
		public List<Entry> entries = new List<Entry>();

		/// <summary>1-based place when sorted by score, best first (ties by user id); 0 when absent.</summary>
		public int Rank(ulong user)
		{
			return Sorted().FindIndex(e => e.user == user) + 1;
		}

		public List<Entry> Sorted()
		{
			return entries.OrderByDescending(e => e.score).ThenBy(e => e.user).ToList();
		}
	}

	internal class SignedIn
	{
		public int pid;
		public string name;
	}

	internal class State
	{
		public ulong lastId;
		public Dictionary<ulong, SignedIn> users = new Dictionary<ulong, SignedIn>();
		public Dictionary<ulong, Lobby> lobbies = new Dictionary<ulong, Lobby>();
		public Dictionary<ulong, List<Message>> inbox = new Dictionary<ulong, List<Message>>();
		public Dictionary<ulong, List<Packet>> packets = new Dictionary<ulong, List<Packet>>();
		/// <summary>"from>to" for every pair that has sent packets.</summary>
		public List<string> sessions = new List<string>();
		public Dictionary<string, Board> boards = new Dictionary<string, Board>();

		public void Post<T>(ulong user, T payload, SteamAPICall_t call = default(SteamAPICall_t))
		{
			if (!inbox.TryGetValue(user, out var list))
				inbox[user] = list = new List<Message>();
			list.Add(new Message { handle = call.m_SteamAPICall, type = typeof(T).Name, json = JsonSerializer.Serialize(payload, Store.Json) });
		}

		public static List<T> Take<T>(Dictionary<ulong, List<T>> queues, ulong user)
		{
			if (!queues.TryGetValue(user, out var list))
				return new List<T>();
			queues.Remove(user);
			return list;
		}

		/// <summary>Removes a member; the next member owns the lobby, an empty lobby is removed.</summary>
		public void Leave(Lobby lobby, ulong user, EChatMemberStateChange change)
		{
			if (!lobby.members.Remove(user))
				return;
			lobby.memberData.Remove(user);
			lobby.left.Add(user);
			if (lobby.members.Count == 0)
			{
				lobbies.Remove(lobby.id);
				return;
			}
			if (lobby.owner == user)
				lobby.owner = lobby.members[0];
			foreach (var m in lobby.members)
				Post(m, new LobbyChatUpdate_t { m_ulSteamIDLobby = lobby.id, m_ulSteamIDUserChanged = user, m_rgfChatMemberStateChange = (uint)change });
		}

		/// <summary>Signs a user out: its peers hear the connection fail, then see it leave its lobbies.</summary>
		public void SignOut(ulong user, EChatMemberStateChange change)
		{
			var peers = new HashSet<ulong>();
			foreach (var pair in sessions.ToList())
			{
				var ends = pair.Split('>').Select(ulong.Parse).ToArray();
				if (ends[0] != user && ends[1] != user)
					continue;
				sessions.Remove(pair);
				peers.Add(ends[0] == user ? ends[1] : ends[0]);
			}
			if (change == EChatMemberStateChange.k_EChatMemberStateChangeDisconnected)
				foreach (var peer in peers.Where(users.ContainsKey))
					Post(peer, new P2PSessionConnectFail_t { m_steamIDRemote = new CSteamID(user), m_eP2PSessionError = (byte)EP2PSessionError.k_EP2PSessionErrorTimeout });
			foreach (var lobby in lobbies.Values.ToList())
				Leave(lobby, user, change);
			users.Remove(user);
			inbox.Remove(user);
			packets.Remove(user);
		}
	}

	internal static class Store
	{
		internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };
		internal static string dir;

		static string StatePath { get { return Path.Combine(dir, "state.json"); } }

		internal static State Read()
		{
			return File.Exists(StatePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath), Json) : new State();
		}

		internal static T Update<T>(Func<State, T> change)
		{
			using (Lock())
			{
				var state = Read();
				var result = change(state);
				WriteAtomic(StatePath, JsonSerializer.Serialize(state, Json));
				SteamAPI.view = state;
				return result;
			}
		}

		internal static void Update(Action<State> change)
		{
			Update(s => { change(s); return 0; });
		}

		static FileStream Lock()
		{
			for (;;)
			{
				try
				{
					return new FileStream(Path.Combine(dir, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
				}
				catch (IOException)
				{
					Thread.Sleep(1);
				}
			}
		}

		internal static void WriteAtomic(string path, string text)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			File.WriteAllText(temp, text);
			File.Move(temp, path, true);
		}

		internal static string UserPath(ulong user, string name)
		{
			return Path.Combine(dir, user.ToString(), name);
		}
	}
}
