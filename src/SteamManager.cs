using UnityEngine;
using TouchScript.Windows;

#pragma warning disable 0612,414 // 'does not override a method from its base class' for PreLoaded stuff.

/// <summary>
/// Starts Steam when the scene wakes, runs its callbacks every frame and shuts it down with the scene.
/// </summary>
public class SteamManager : MonoBehaviour
{
	private static SteamManager instance;
	private bool initialized;

	public static bool Initialized
	{
		get { return instance != null && instance.initialized; }
	}

	void Awake()
	{
		if (instance != null)
		{
			Destroy(gameObject);
			return;
		}
		instance = this;
		DontDestroyOnLoad(gameObject);

		initialized = Steamworks.SteamAPI.Init();
		if (!initialized)
		{
			Debug.LogError("SteamAPI.Init() failed.");
		}
	}

	void Update()
	{
		if (initialized)
		{
			Steamworks.SteamAPI.RunCallbacks();
		}
	}

	void OnDestroy()
	{
		if (instance != this)
		{
			return;
		}
		instance = null;
		if (initialized)
		{
			Steamworks.SteamAPI.Shutdown();
		}
	}
}
