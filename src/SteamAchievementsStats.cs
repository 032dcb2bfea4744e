/*
 * Wraps the Steamworks user-stats interface so the game can unlock achievements, set and read
 * local and global statistics, and find, upload to and download from leaderboards. The constructor
 * builds the local achievement and statistic lists and registers the Steam callbacks, but only
 * when SteamManager is initialized. Requests go out through SteamUserStats, and answers come back
 * asynchronously through Callback and CallResult handlers. These handlers ignore other games'
 * data, refresh the cached values and hand results to one-shot delegates that are cleared before
 * they run. Leaderboard handles are found one at a time in a chain that ends by setting
 * LeaderboardFound, and ReportScore does nothing until then.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

/// <summary>
/// When SteamManager is not initialized at construction, the achievement and statistic lists stay
/// null and no callbacks exist, so the methods that index those lists cannot be used.
/// </summary>
public class SteamAchievementsStats {
	private CGameID m_GameID;
	private bool m_bRequestedStats;
	private bool m_bStatsValid;
	private bool m_bStoreStats;

	protected Callback<UserStatsReceived_t> m_UserStatsReceived;
	protected CallResult<GlobalStatsReceived_t> m_GlobalStatsReceived;
	protected Callback<UserStatsStored_t> m_UserStatsStored;
	protected Callback<UserAchievementStored_t> m_UserAchievementStored;
    protected CallResult<LeaderboardFindResult_t> m_LeaderboardFindResult;
    protected CallResult<LeaderboardScoresDownloaded_t> m_LeaderboardScoresDownloaded;

    /// <summary>
    /// Indexed by (int)LeaderboardID, with one slot per enum member below Count. A slot keeps its
    /// default handle until OnLeaderboardFindResult stores the handle Steam returned for that name.
    /// </summary>
    protected SteamLeaderboard_t[] leaderboards = new SteamLeaderboard_t[(int) LeaderboardID.Count];

    protected SteamPlatform steamPlatform;

    private List<Achievement_t> m_Achievements;

    private List<Statistic_t> m_localStatistics;
    private List<Statistic_t> m_globalStatistics;

	/// <summary>
	/// Holds a single subscriber, which SetLeaderboardUploadedCallback replaces. Unlike the
	/// one-shot delegates below, it is not cleared after it is called.
	/// </summary>
	private Action<LeaderboardID, LeaderboardScoreUploaded_t> onLeaderboardUplodedCallback;

    private bool leaderboardsFound;
    /// <summary>
    /// Shared by FindNextLeaderboard and OnLeaderboardFindResult. It names the LeaderboardID whose
    /// find request is pending, so the chain handles one leaderboard at a time.
    /// </summary>
    private int leaderboardFindIndex;

	/// <summary>
	/// One-shot handler for RequestGlobalStats. A second request made before the first answer
	/// arrives replaces it, so only the latest caller is notified.
	/// </summary>
	private Action<bool> GlobalStatsReceivedDelegate;
    protected Action<List<LeaderboardEntry_t>> leaderboardScoresDownloaded;

    /// <summary>
    /// Each upload's CallResult is stored with its call handle so a reference to it stays here
    /// until OnLeaderboardScoreUploaded removes the matching entry.
    /// </summary>
    private List<LeaderboardUploadedCallbackData> leaderboardUploadedCallbacksList = new List<LeaderboardUploadedCallbackData>();

    /// <summary>
    /// The lists are built before the callbacks are created, so a callback never finds them
    /// missing. With the startover launch option, ResetAllStats(true) clears achievements as well
    /// as stats, and StoreStats sends the reset to Steam.
    /// </summary>
    public SteamAchievementsStats(SteamPlatform platform) {
        steamPlatform = platform;

        if (SteamManager.Initialized) {
            InitAchievements();
            InitStats();
            CreateCallbacks();

            if (LaunchOptions.Instance.startover) {
                Steamworks.SteamUserStats.ResetAllStats(true);
                Steamworks.SteamUserStats.StoreStats();
            }
        }
    }

    private void InitStats() {
        m_localStatistics = new List<Statistic_t>();
		// Other methods index these lists by (int)StatisticID. That index matches the list
		// position only when chop_count is 0, and Count itself has no entry.
		for (int i = (int) StatisticID.chop_count; i < (int) StatisticID.Count; i++) {
			m_localStatistics.Add (new Statistic_t(Statistic_t.StatType.Int, (StatisticID) i));
		}

        m_globalStatistics = new List<Statistic_t>();
        // This list mirrors the local one with the GlobalInt type, so (int)StatisticID indexes
        // both the same way. OnGlobalStatsReceived refreshes it.
        for(int i = (int) StatisticID.chop_count; i < (int) StatisticID.Count; i++) {
            m_globalStatistics.Add(new Statistic_t(Statistic_t.StatType.GlobalInt, (StatisticID) i));
        }
    }

    private void InitAchievements() {
        // Each enum name's position is cast back to an AchievementID, and its Steam API name is
        // the fixed prefix plus that index; for example, index 2 gets the prefix followed by 2.
        // Name and description stay empty until OnUserStatsReceived fills them from Steam.
        int achievementCount = Enum.GetNames(typeof(AchievementID)).Length;
        m_Achievements = new List<Achievement_t>();
        for (int i = 0; i < achievementCount; i++) {
            m_Achievements.Add(new Achievement_t((AchievementID)i, "NEW_ACHIEVEMENT_1_" + i, "", ""));
        }
    }

    //-----------------------------------------------------------------------------
    // Purpose: Unlock this achievement
    //-----------------------------------------------------------------------------
    public void UnlockAchievement(AchievementID achievementID) {
        // An out-of-range id returns silently, apart from a debug warning. An achievement already
        // marked achieved returns without calling Steam, so repeated unlocks make no API call.
        var index = (int)achievementID;
        if (index < 0 || index >= m_Achievements.Count) {
            if(Platform.Current.AllowDebug) {
                Debug.LogWarning("Unlock achievement index out of range: " + index);
            }
            return;
        }
        var achievement = m_Achievements[(int)achievementID];

        if (achievement.m_bAchieved) {
            return;
        }

        achievement.m_bAchieved = true;

        // mark it down
        SteamUserStats.SetAchievement(achievement.m_strAchievementID);
    }

    //-----------------------------------------------------------------------------
    // Purpose: Reset this achievement
    //-----------------------------------------------------------------------------
    public void ResetAchievement(AchievementID achievementID) {
        // The id must map to an existing list entry, because it is used as an index with no range
        // check.
        var achievement = m_Achievements[(int) achievementID];

        achievement.m_bAchieved = false;
        // mark it down
        SteamUserStats.ClearAchievement(achievement.m_strAchievementID);
    }

    public void ProgressAchievement(AchievementID achievementID, uint currProgress, uint maxProgress) {
        var achievement = m_Achievements[(int) achievementID];

        // Shows progress to the user without changing m_bAchieved. Steam reports it back through
        // OnAchievementStored with a nonzero maximum.
        SteamUserStats.IndicateAchievementProgress(achievement.m_strAchievementID, currProgress, maxProgress);
    }

    private void CreateCallbacks() {
        // Cache the GameID for use in the Callbacks
        m_GameID = new CGameID(Steamworks.SteamUtils.GetAppID());

        // Callbacks fire for every broadcast of their type. Each CallResult fires only for the
        // handle last passed to its Set, so starting a new call of the same kind replaces the one
        // still pending.
        m_UserStatsReceived = Callback<UserStatsReceived_t>.Create(OnUserStatsReceived);
        m_GlobalStatsReceived = CallResult<GlobalStatsReceived_t>.Create(OnGlobalStatsReceived);
        m_UserStatsStored = Callback<UserStatsStored_t>.Create(OnUserStatsStored);
        m_UserAchievementStored = Callback<UserAchievementStored_t>.Create(OnAchievementStored);
        m_LeaderboardFindResult = CallResult<LeaderboardFindResult_t>.Create(OnLeaderboardFindResult);
        m_LeaderboardScoresDownloaded = CallResult<LeaderboardScoresDownloaded_t>.Create(OnLeaderboardScoresDownloaded);

        m_bRequestedStats = false;
        m_bStatsValid = false;
    }

	/// <summary>
	/// Finds the stored entry with the same handle value, removes the first match and so releases
	/// its CallResult. On success it maps the leaderboard handle back to its LeaderboardID by a
	/// linear search; for example, a handle equal to leaderboards[1] reaches the callback as
	/// (LeaderboardID)1. If no slot matches, no callback is made.
	/// </summary>
	void OnLeaderboardScoreUploaded(LeaderboardScoreUploaded_t result, bool bIOFailure, SteamAPICall_t apiCall) {
        if (Platform.Current.AllowDebug) {
            Debug.Log("OnLeaderboardScoreUploaded: " + bIOFailure);
        }

        //remove call data
	    for (int i = 0; i < leaderboardUploadedCallbacksList.Count; i++) {
	        if (leaderboardUploadedCallbacksList[i].apiCall.m_SteamAPICall == apiCall.m_SteamAPICall) {
	            leaderboardUploadedCallbacksList.RemoveAt(i);
                break;
	        }
	    }

		if (bIOFailure) {
			return;
		}

        if (Platform.Current.AllowDebug) {
			Debug.Log(string.Format("OnLeaderboardScoreUploaded {0}, {1}, {2}, {3}, {4}, {5}", result.m_bScoreChanged, result.m_bSuccess, result.m_hSteamLeaderboard, result.m_nGlobalRankNew, result.m_nGlobalRankPrevious, result.m_nScore));
        }
        // m_bSuccess is a byte, and any nonzero value counts as success.
        if(result.m_bSuccess != 0) {
            for (int i = 0; i < leaderboards.Length; i++) {
                if(leaderboards[i].m_SteamLeaderboard == result.m_hSteamLeaderboard.m_SteamLeaderboard) {
                    if (Platform.Current.AllowDebug) {
                        Debug.Log("Leaderboard found " + (LeaderboardID) i);
                    }
                    if(onLeaderboardUplodedCallback != null) {
						onLeaderboardUplodedCallback((LeaderboardID)i, result);
                    }
                    break;
                }
            }
        }
    }

	public void SetLeaderboardUploadedCallback(Action<LeaderboardID, LeaderboardScoreUploaded_t> callback) {
        onLeaderboardUplodedCallback = callback;
    }

    public bool LeaderboardFound {
        get { return leaderboardsFound; }
    }

	public void FindLeaderboards() {
        leaderboardFindIndex = 0;
        FindNextLeaderboard();
    }

    public void FindNextLeaderboard() {
        // The Steam leaderboard name is the enum member's name as returned by ToString.
        SteamAPICall_t hSteamAPICall = SteamUserStats.FindLeaderboard(((LeaderboardID) leaderboardFindIndex).ToString());
        m_LeaderboardFindResult.Set(hSteamAPICall);
    }

    public void OnLeaderboardFindResult(LeaderboardFindResult_t result, bool bIOFailure, SteamAPICall_t apiCall) {
        if (Platform.Current.AllowDebug) {
            Debug.Log("OnLeaderboardFindResult " + result.m_bLeaderboardFound + " bIOFailure: " + bIOFailure);
        }

        // A leaderboard that was not found leaves its slot at the default handle, but the index
        // still advances so the chain goes on.
        if(result.m_bLeaderboardFound != 0) {
            leaderboards[leaderboardFindIndex] = result.m_hSteamLeaderboard;
        }

        leaderboardFindIndex++;
        // For example, with Count equal to 3, results arrive for indices 0, 1 and 2. After the
        // third, the index is 3, which is not below 3, so leaderboardsFound becomes true. Until
        // then, the next request is scheduled through the platform's Invoke by method name after
        // 0.02 seconds.
        if (leaderboardFindIndex < (int) LeaderboardID.Count) {
            steamPlatform.Invoke("FindNextLeaderboards", 0.02f);
        } else {
            if (Platform.Current.AllowDebug) {
                Debug.Log("All leaderboards found");
            }
            leaderboardsFound = true;
        }
    }

	public void RequestGlobalStats(Action<bool> onStatsReceived = null){
		GlobalStatsReceivedDelegate = onStatsReceived;
		// The CallResult is set before the handle is checked. A zero handle means no call was
		// issued, so the delegate is cleared and the caller gets false at once instead of waiting.
		var hHandle = SteamUserStats.RequestGlobalStats(-1);
        if (Platform.Current.AllowDebug) {
            Debug.Log("RequestGlobalStats: " + hHandle.m_SteamAPICall);
        }


		m_GlobalStatsReceived.Set(hHandle);

		if (hHandle.m_SteamAPICall == 0){
			GlobalStatsReceivedDelegate = null;
			if(onStatsReceived != null) {
				onStatsReceived(false);
			}
		}
	}
	
	/// <summary>
	/// The handler is passed by ref so the caller's field is cleared before the handler runs. It
	/// therefore runs at most once, and it may register a new handler from inside without that
	/// handler being wiped.
	/// </summary>
	public void CallDelegate(ref Action<bool> handler, bool status)
	{
		if (handler!=null)
		{
			var handlerCopy = handler;
			handler = null;
			handlerCopy(status); 
		}
	}

    void OnGlobalStatsReceived(GlobalStatsReceived_t pCallback, bool bIOFailure, SteamAPICall_t apiCall) {
        if (Platform.Current.AllowDebug) {
            Debug.Log("OnGlobalStatsReceived: " + bIOFailure);
        }

        if (!SteamManager.Initialized)
            return;

		// On an IO failure the delegate is told false and cleared. The code then goes on to the
		// game-ID check, but any later CallDelegate finds the field null and does nothing.
		if(bIOFailure) {
			if(Platform.Current.AllowDebug) {
				Debug.LogWarning("Stats receive failure");
			}
			CallDelegate (ref GlobalStatsReceivedDelegate, false);
		}

        // we may get callbacks for other games' stats arriving, ignore them
        if ((ulong) m_GameID == pCallback.m_nGameID) {
            if (EResult.k_EResultOK == pCallback.m_eResult) {
                if (Platform.Current.AllowDebug) {
                    Debug.Log("Received glboal stats from Steam\n");
                }

                // A stat that fails to read is only logged. The loop keeps going and the delegate
                // still receives true.
                foreach (var statistic in m_globalStatistics) {
					if(!statistic.GetStat()) {
						if(Platform.Current.AllowDebug) {
							Debug.LogWarningFormat("Failed receive stat {0}", statistic.id.ToString());
						}
					}

                }
					CallDelegate(ref GlobalStatsReceivedDelegate, true);
            }
				else {
					CallDelegate(ref GlobalStatsReceivedDelegate, false);
                }
        }
	}
		

    //-----------------------------------------------------------------------------
    // Purpose: We have stats data from Steam. It is authoritative, so update
    //			our data with those results now.
    //-----------------------------------------------------------------------------
    void OnUserStatsReceived(UserStatsReceived_t pCallback) {
        if (!SteamManager.Initialized)
            return;

        // we may get callbacks for other games' stats arriving, ignore them
        if ((ulong)m_GameID == pCallback.m_nGameID) {
			if(EResult.k_EResultOK == pCallback.m_eResult) {
                if (Platform.Current.AllowDebug) {
                    Debug.Log("Received stats and achievements from Steam\n");
                }

                m_bStatsValid = true;


				// Refreshes every cached local statistic. The GetStat results are not checked
				// here.
				foreach(var statistic in m_localStatistics) {
					statistic.GetStat();
				}

				#region Get Achievements
				// load achievements
				foreach (Achievement_t achievement in m_Achievements) {
                    // The out parameter overwrites the cached m_bAchieved with Steam's value, and
                    // UnlockAchievement's early return relies on that flag. Display name and
                    // description are fetched only when this call succeeds.
                    bool ret = SteamUserStats.GetAchievement(achievement.m_strAchievementID, out achievement.m_bAchieved);
                    if (ret) {
						achievement.m_strName = SteamUserStats.GetAchievementDisplayAttribute(achievement.m_strAchievementID, "name");
						achievement.m_strDescription = SteamUserStats.GetAchievementDisplayAttribute(achievement.m_strAchievementID, "desc");
						SteamUserStats.GetAchievement(achievement.m_strAchievementID.ToString(), out achievement.m_bAchieved);
                        if (Platform.Current.AllowDebug) {
                            Debug.Log(achievement.m_strName + " " + achievement.m_strDescription + " , achieved " + achievement.m_bAchieved);
                        }
                    }
					else {
                        if (Platform.Current.AllowDebug) {
                            Debug.LogWarning("SteamUserStats.GetAchievement failed for Achievement " + achievement.m_strAchievementID + "\nIs it registered in the Steam Partner site?");
                        }
                    }
                }
				#endregion
            }
            else {
                if (Platform.Current.AllowDebug) {
                    Debug.Log("RequestStats - failed, " + pCallback.m_eResult);
                }
            }
        }
    }

    //-----------------------------------------------------------------------------
    // Purpose: Our stats data was stored!
    //-----------------------------------------------------------------------------
    void OnUserStatsStored(UserStatsStored_t pCallback) {
        // we may get callbacks for other games' stats arriving, ignore them
        if ((ulong)m_GameID == pCallback.m_nGameID) {
			if(EResult.k_EResultOK == pCallback.m_eResult) {
				if(Platform.Current.AllowDebug) {
					Debug.Log("StoreStats - success");
				}
            }
            else if (EResult.k_EResultInvalidParam == pCallback.m_eResult) {
				if(Platform.Current.AllowDebug) {
					Debug.Log("StoreStats - some failed to validate");
				}
				// One or more stats we set broke a constraint. They've been reverted,
				// and we should re-iterate the values now to keep in sync.
				// Fake up a callback here so that we re-load the values.
				UserStatsReceived_t callback;
				// The fake callback carries OK and this game's ID, so it passes both checks in
				// OnUserStatsReceived and reloads every value.
				callback = new UserStatsReceived_t();
				callback.m_eResult = EResult.k_EResultOK;
				callback.m_nGameID = (ulong) m_GameID;
				OnUserStatsReceived(callback);
            } else {
                if (Platform.Current.AllowDebug) {
                    Debug.Log("StoreStats - failed, " + pCallback.m_eResult);
                }
            }
        }
    }

    //-----------------------------------------------------------------------------
    // Purpose: An achievement was stored
    //-----------------------------------------------------------------------------
    void OnAchievementStored(UserAchievementStored_t pCallback) {
        // we may get callbacks for other games' stats arriving, ignore them
        if ((ulong)m_GameID == pCallback.m_nGameID) {
            // A maximum progress of 0 marks a full unlock; any other value is a progress notice
            // such as those sent by ProgressAchievement.
            if (0 == pCallback.m_nMaxProgress) {
                if (Platform.Current.AllowDebug) {
                    Debug.Log("Achievement '" + pCallback.m_rgchAchievementName + "' unlocked!");
                }
            } else {
                if (Platform.Current.AllowDebug) {
                    Debug.Log("Achievement '" + pCallback.m_rgchAchievementName +
                        "' progress callback, (" + pCallback.m_nCurProgress + "," + pCallback.m_nMaxProgress + ")");
                }
            }
        }
    }

    public void RequestUserStats() {
        // The answer arrives through OnUserStatsReceived, which fills the cached stats and
        // achievement flags.
        SteamUserStats.RequestUserStats(SteamUser.GetSteamID());
    }

	public void ReportScore(LeaderboardID id, int score, int[] data, ELeaderboardUploadScoreMethod uploadMethod = ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest) {
        // Uploads are dropped until every find has finished and when the id lies outside the
        // leaderboards array.
        if (!leaderboardsFound) {
            return;
        }
        if((int) id < 0 || (int) id >= leaderboards.Length) {
            return;
        }
        if (Platform.Current.AllowDebug) {
            Debug.Log(string.Format("Upload score  {0}  to leaderboard {1}", score, id));
        }
        // Three detail integers are always sent. Data overwrites the first min(3, length) of them,
        // so a one-element array replaces only the first, extra elements are ignored, and null or
        // empty data keeps the defaults.
        int[] levelTimes = new int[]{170, 187, 204};
        if (data != null && data.Length > 0) {
			Array.Copy(data, levelTimes, Mathf.Min(levelTimes.Length, data.Length));
        }

		var hSteamAPICall = SteamUserStats.UploadLeaderboardScore(leaderboards[(int) id], uploadMethod, score, levelTimes, levelTimes.Length);
		// A new CallResult is created for each upload, so several uploads can be pending at once,
		// unlike the single shared CallResults used for finds and downloads.
		var OnLeaderboardScoreUploadedCallResult = CallResult<LeaderboardScoreUploaded_t>.Create(OnLeaderboardScoreUploaded);
        leaderboardUploadedCallbacksList.Add(new LeaderboardUploadedCallbackData() { result = OnLeaderboardScoreUploadedCallResult, apiCall = hSteamAPICall });
        OnLeaderboardScoreUploadedCallResult.Set(hSteamAPICall);
    }
    internal class LeaderboardUploadedCallbackData {

        internal CallResult<LeaderboardScoreUploaded_t> result;
        internal SteamAPICall_t apiCall;
    }

	public void SetStatsInt (StatisticID statID, int value, bool send = true) {
        // The value is indexed by (int)statID in the local list. With send false, it stays on the
        // client until a later StoreStats call.
        m_localStatistics[(int) statID].SetStat(value);
		if (send) {
			var ret = SteamUserStats.StoreStats();
			if(Platform.Current.AllowDebug) {
				Debug.Log("StoreStats " +ret);
			}
		}
	}

	public void SetStatsFloat (StatisticID statID, float value, bool send = true) {
        m_localStatistics[(int) statID].SetStat(value);
		if (send) {
			var ret = SteamUserStats.StoreStats();
			if(Platform.Current.AllowDebug) {
				Debug.Log("StoreStats " +ret);
			}
		}
	}

    public long GetIntGlobalStat(StatisticID stat) {
        // Returns the value cached by the last successful OnGlobalStatsReceived; no request is
        // made here.
        return m_globalStatistics[(int) stat].longValue;
    }

    public int GetIntLocalStat(StatisticID stat) {
        return m_localStatistics[(int) stat].intValue;
    }

    public void RequestCurrentStats(Action<bool> onStatsReceived) {
        // Steam answers this through OnUserStatsReceived.
        SteamUserStats.RequestCurrentStats();
    }

    public bool StoreStats() {
        return SteamUserStats.StoreStats();
    }

    public void DownloadLeaderboardEntries(LeaderboardID leaderboardID, int rangeStart, int rangeEnd, Action<List<LeaderboardEntry_t>> onLeaderboardDownloaded) {

        leaderboardScoresDownloaded = onLeaderboardDownloaded;
        // GlobalAroundUser treats the range as relative to the user's rank; for example, -2 to 2
        // asks for two entries above the user, the user, and two below. The single shared delegate
        // and CallResult mean a new download replaces one still pending.
        SteamAPICall_t handle = SteamUserStats.DownloadLeaderboardEntries(leaderboards[(int)leaderboardID], ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobalAroundUser, rangeStart, rangeEnd);
		m_LeaderboardScoresDownloaded.Set(handle);
    }

	void OnLeaderboardScoresDownloaded(LeaderboardScoresDownloaded_t pCallback, bool bIOFailure, SteamAPICall_t apiCall){
        if (Platform.Current.AllowDebug) {
            Debug.Log("OnLeaderboardScoresDownloaded: " + bIOFailure);
        }
		// An IO failure still calls the handler, with an empty list, so callers always hear back
		// once.
		if (bIOFailure) {
			CallLeaderboardDelegate(ref leaderboardScoresDownloaded, new List<LeaderboardEntry_t>());
			return;
		}
        var entrys = new List<LeaderboardEntry_t>();
        for (int i = 0; i < pCallback.m_cEntryCount; i++) {
            // Each entry's details are read into a 32-integer buffer that is not kept. Entries
            // that fail to read are skipped, so the list can be shorter than m_cEntryCount.
            int[] details = new int[32];
            LeaderboardEntry_t entry = new LeaderboardEntry_t();

            if (SteamUserStats.GetDownloadedLeaderboardEntry(pCallback.m_hSteamLeaderboardEntries, i, out entry, details, 32)) {
                entrys.Add(entry);
            }
            else {
                if (Platform.Current.AllowDebug) {
                    Debug.LogWarning("Entry failed " + i);
                }
            }
        }

        CallLeaderboardDelegate(ref leaderboardScoresDownloaded, entrys);
    }

	/// <summary>
	/// Same one-shot pattern as CallDelegate: the field is cleared before the handler gets the
	/// list.
	/// </summary>
	public void CallLeaderboardDelegate(ref Action<List<LeaderboardEntry_t>> handler, List<LeaderboardEntry_t> list)
	{
        if (handler != null) {
            var handlerCopy = handler;
            handler = null;
            handlerCopy(list);	
        }
	}

}
