/*
 * Steam implementation of the game's platform interface, attached to a scene object. Initialize
 * does its work only when SteamManager reports Steam is up. It then builds the
 * achievements-and-stats, cloud, network and utilities helpers, starts the game engine, and
 * requests user stats and leaderboards. Nearly every other member forwards to one of those
 * helpers, so they must not be used before a successful Initialize. Launch options decide debug
 * logging and whether touch input or the touch debugger is switched on.
 */
using System;
using UnityEngine;
using Steamworks;

public class SteamPlatform : MonoBehaviour, IPlatform
{
	private CGameID m_GameID;

	private SteamAchievementsStats steamAchievementsStats;
	private SteamCloud steamCloud;
	private SteamNetwork steamNetwork;
	private SteamUtilities steamUtilities;

	/// <summary>
	/// Fixed value returned by GetVersion.
	/// </summary>
	private int gameVersion = 2;
	public int GetVersion() {
		return gameVersion;
	}

	public bool allowDebug = true;
	public bool AllowDebug {
		get {
			return false;
		}
		set {
			allowDebug = value;
		}
	}

	public SteamAchievementsStats AchievementsStats {
		get {
			return steamAchievementsStats;
		}
	}

	public SteamCloud Cloud {
		get {
			return steamCloud;
		}
	}

	public SteamNetwork Network {
		get {
			return steamNetwork;
		}
	}

	public SteamUtilities Utilities {
		get {
			return steamUtilities;
		}
	}

	public void Initialize(Action<bool> initComplete = null)
	{
		if (SteamManager.Initialized) {
			// allowDebug follows the logMePlenty launch option. Touch setup runs before the
			// helpers exist and needs only a SceneTouch in the scene.
			allowDebug = LaunchOptions.Instance.logMePlenty;
			if (LaunchOptions.Instance.touchInput) EnableTouchInput ();
			if (LaunchOptions.Instance.touchDebugger) EnableTouchDebugger ();
			if (allowDebug) Debug.Log ("SteamPlatform.Initialize()");

			// SteamAchievementsStats receives this platform; the other three helpers take no
			// arguments. All four exist before GameEngine.Instance.Initialize runs, and the stats
			// and leaderboard requests come after it.
			steamAchievementsStats = new SteamAchievementsStats (this);
			steamCloud = new SteamCloud ();
			steamNetwork = new SteamNetwork ();
			steamUtilities = new SteamUtilities ();
	
			// Initialize TimberMill
			GameEngine.Instance.Initialize();
			steamAchievementsStats.RequestUserStats ();
			steamAchievementsStats.FindLeaderboards ();

		}

	}

	/// <summary>
	/// Does nothing when the scene has no SceneTouch object.
	/// </summary>
	void EnableTouchDebugger()  {
		SceneTouch sceneTouch =  FindObjectOfType<SceneTouch> ();
		if (sceneTouch == null) return;

		if (LaunchOptions.Instance.touchDebugger)
			sceneTouch.touchDebugger.SetActive (true);
	}

	/// <summary>
	/// On Windows, swaps mouse input for the Windows 7 or the Windows 8 touch handler. On other
	/// systems, or if the version check throws, mouse input stays active.
	/// </summary>
	void EnableTouchInput () {

		SceneTouch sceneTouch =  FindObjectOfType<SceneTouch> ();
		if (sceneTouch == null) return;

		if (AllowDebug) Debug.Log ("INIT INPUT");


		bool isWin7 = false;
		if (  IsWindows7or8( out isWin7 ) ) 
		{
			if (isWin7) 
			{
				sceneTouch.mouseInput.SetActive(false);
				sceneTouch.win7touches.gameObject.SetActive(true);
				sceneTouch.win7touches.enabled = true;

			} 
			else 
			{
				sceneTouch.mouseInput.SetActive(false);
				sceneTouch.win8touches.gameObject.SetActive(true);
				sceneTouch.win8touches.enabled = true;

			}
		}

	}


	/// <summary>
	/// Returns true in any Windows editor or player unless reading the version throws. isWindows7
	/// starts true and changes only for NT major version 6: 6.1 gives true, 6.2 and 6.3 give false,
	/// and another major version such as 10 keeps true.
	/// </summary>
	bool IsWindows7or8 ( out bool isWindows7 )
	{
		isWindows7 = true;
		if (UnityEngine.Application.platform == RuntimePlatform.WindowsEditor || UnityEngine.Application.platform == RuntimePlatform.WindowsPlayer) 
		{
			try 
			{
				if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT) 
				{
					if (System.Environment.OSVersion.Version.Major == 6) 
					{
						isWindows7 = System.Environment.OSVersion.Version.Minor < 2;
					}
				}
			} 
			catch (Exception) 
			{
				return false;
			}
			return true;
		}
		return false;
	}



	public void FindNextLeaderboards ()
	{
		steamAchievementsStats.FindNextLeaderboard ();
	}



	public GamePlatform GamePlatform {
		get {
			// global:: is needed because this property has the same name as the enum type.
			return global::GamePlatform.SteamPC;
		}
	}
	public bool IsPlatform (GamePlatform platform) {
		return this.GamePlatform == platform;
	}

	public PlatformStatus Status {
		get {
			// Returns the default PlatformStatus value on every call.
			return default(PlatformStatus);
		}
	}

	public void Shutdown ()
	{
		
	}

	public void Authenticate (Action<bool> authComplete = null)
	{
		
	}


	public void UnlockAchievement (AchievementID achievementID)
	{
		steamAchievementsStats.UnlockAchievement( achievementID );
	}

	public void ResetAchievement (AchievementID achievementID)
	{
		steamAchievementsStats.ResetAchievement( achievementID );
	}

	public void ProgressAchievement (AchievementID achievementID, uint currProgress, uint maxProgress)
	{
		steamAchievementsStats.ProgressAchievement( achievementID, currProgress, maxProgress );
	}

	public void ShowLeaderboards()
	{
		// Opens the Steam overlay at its achievements page.
		SteamFriends.ActivateGameOverlay ("Achievements");
	}

	// CLOUD

	public bool IsFileExists (string filePath)
	{
		return steamCloud.IsFileExists (filePath);
	}

	public bool ReadFile (string filePath, out byte[] data)
	{
		return steamCloud.ReadFile (filePath, out data);
	}

	public bool WriteFile (string filePath, byte[] data)
	{
		return steamCloud.WriteFile (filePath, data);
	}

	public void DeleteFile (string filePath)
	{
		steamCloud.DeleteFile (filePath);
	}

	public void MoveFile (string srcFilePath, string dstFilePath)
	{
		steamCloud.MoveFile (srcFilePath, dstFilePath);
	}	

	public void CopyFile (string srcFilePath, string dstFilePath)
	{
		steamCloud.CopyFile (srcFilePath, dstFilePath);
	}	

	// STATS

	public void RequestCurrentStats (Action<bool> onStatsReceived = null)
	{
		steamAchievementsStats.RequestCurrentStats (onStatsReceived);
	}

	public void RequestGlobalStats (Action<bool> onStatsReceived = null)
	{
		steamAchievementsStats.RequestGlobalStats (onStatsReceived);
	}

	public int GetIntUserStat (StatisticID stat)
	{
		return steamAchievementsStats.GetIntLocalStat (stat);
	}

	public long GetIntGlobalStat (StatisticID stat)
	{
		return steamAchievementsStats.GetIntGlobalStat (stat);
	}

	public void SetStatsInt (StatisticID statID, int value, bool send = true)
	{
		steamAchievementsStats.SetStatsInt (statID, value, send);
	}

	public void SetStatsFloat (StatisticID statID, float value, bool send = true)
	{
		steamAchievementsStats.SetStatsFloat (statID, value, send);
	}

	public bool StoreStats()
	{
		return steamAchievementsStats.StoreStats ();
	}

	// LANGUAGE

	public int Language {
		get {
			// Always 0; no language is read from Steam.
			return 0;
		}
	}

	// LEADERBOARDS

	public void ReportScore (LeaderboardID leaderboard, int score, int[] data, bool forceUpdate = false)
	{
		// ForceUpdate replaces the stored score even when the new one is lower. KeepBest lets
		// Steam keep whichever of the old and new scores ranks better.
		if( forceUpdate )
			steamAchievementsStats.ReportScore(leaderboard, score, data, ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodForceUpdate );
		else
			steamAchievementsStats.ReportScore(leaderboard, score, data, ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest);
	}

	public void DownloadLeaderboardEntries (LeaderboardID leaderboardID, int rangeStart, int rangeEnd, Action<System.Collections.Generic.List<LeaderboardEntry_t>> onLeaderboardDownloaded = null)
	{
		steamAchievementsStats.DownloadLeaderboardEntries (leaderboardID, rangeStart, rangeEnd, onLeaderboardDownloaded);
	}

	public bool LeaderboardsFound {
		get { return steamAchievementsStats.LeaderboardFound; }
	}

	public void SetLeaderboardUploadedCallback (Action<LeaderboardID,LeaderboardScoreUploaded_t> callback)
	{
		steamAchievementsStats.SetLeaderboardUploadedCallback (callback);
	}

	// UTILITIES

	public bool IsOverlayActive ()
	{
		return steamUtilities.IsOverlayActive;
	}

}
