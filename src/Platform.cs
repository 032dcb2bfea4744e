/*
 * Lazily supplies one shared IPlatform. It prefers a SteamPlatform already in the scene and
 * otherwise creates one on a new GameObject. Initialize forwards to that platform's Initialize
 * only on its first call.
 */
using UnityEngine;

public class Platform : MonoBehaviour {
	
	private static bool _platformInitialized;
    public static IPlatform _platform = null;

    public static IPlatform Current {
        get {
            if (_platform == null) {
                _platform = FindObjectOfType<SteamPlatform>();
                if (_platform == null) {
                    _platform = Platform.CreatePlatform();
                }
            }
            return _platform;
        }
    }

    private static IPlatform CreatePlatform() {

        GameObject platform = new GameObject();

        platform.name = "Platform";
        // Keeps the created platform alive across scene loads so the cached _platform reference
        // stays usable.
        DontDestroyOnLoad(platform);

        return platform.AddComponent<SteamPlatform>();
    }

	public static void Initialize() {
		if (!_platformInitialized) {
			_platformInitialized = true;
			Current.Initialize(null);
		}
	}
}
