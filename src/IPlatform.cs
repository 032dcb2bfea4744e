/*
 * Declares what a platform backend must provide: lifecycle state, achievements, leaderboards,
 * statistics and file storage. Asynchronous operations report a bool outcome through optional
 * callbacks. Leaderboard downloads and upload notifications use Steamworks types, so every
 * implementation depends on that library.
 */
using System.Collections.Generic;

	/// <summary>
	/// Lifecycle state that implementations expose through Status.
	/// </summary>
	public enum PlatformStatus
	{
		NotInitialized,
		Initalized,
		NotAvailable
	}

	public interface IPlatform
	{
		//
		// Engine specific
		//
		GamePlatform GamePlatform { get; }
		bool IsPlatform(GamePlatform platform);

		PlatformStatus Status { get; }
		bool AllowDebug { get; set; }
		/// <summary>
		/// The callback is optional and defaults to null, so callers may omit it.
		/// </summary>
		void Initialize(System.Action<bool> initComplete = null);
		void Shutdown();

		//
		// Achievments
		//
		void Authenticate(System.Action<bool> authComplete = null);

        void UnlockAchievement(AchievementID achievement);
		void ResetAchievement(AchievementID achievement);
		/// <summary>
		/// Progress is passed as a current and maximum pair, both unsigned, so negative values
		/// cannot be expressed.
		/// </summary>
		void ProgressAchievement( AchievementID achievement, uint currProgress, uint maxProgress );

        //
        // Leaderboards
        //
        void ShowLeaderboards();
        /// <summary>
        /// Besides the score, an int array of extra data is passed; forceUpdate defaults to false.
        /// </summary>
        void ReportScore(LeaderboardID leaderboard, int score, int[] data, bool forceUpdate = false);

        //
        // Stats
        //

        void RequestCurrentStats(System.Action<bool> onStatsReceived = null);
        void RequestGlobalStats(System.Action<bool> onStatsReceived = null);

        //
        // Getters
        //
		int GetIntUserStat (StatisticID stat);
		long GetIntGlobalStat (StatisticID stat);

        //
        // Setters
        //
		void SetStatsInt (StatisticID statID, int value, bool send = true );
		void SetStatsFloat (StatisticID statID, float value, bool send = true);
		bool StoreStats();
	
		//
		// Files
		//
		bool IsFileExists(string filePath);
		/// <summary>
		/// Contents come back through the out parameter alongside the bool result.
		/// </summary>
		bool ReadFile(string filePath, out byte[] data);
		bool WriteFile(string filePath, byte[] data);
		void DeleteFile(string filePath);
		void MoveFile(string srcFilePath, string dstFilePath);
		void CopyFile(string srcFilePath, string dstFilePath);

		int Language { get; }
		bool LeaderboardsFound { get; }
		bool IsOverlayActive();

		/// <summary>
		/// rangeStart and rangeEnd bound the requested entries; the callback receives them as a
		/// list of Steamworks entries.
		/// </summary>
		void DownloadLeaderboardEntries(LeaderboardID leaderboardID, int rangeStart, int rangeEnd, System.Action<List<Steamworks.LeaderboardEntry_t>> onLeaderboardDownloaded = null);
		void SetLeaderboardUploadedCallback( System.Action<LeaderboardID, Steamworks.LeaderboardScoreUploaded_t> callback);

		int GetVersion();
	}
