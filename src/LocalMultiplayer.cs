/*
 * Tracks a local multiplayer match across rounds and asks GameEngine for a random environment each
 * round. It also forwards the engine's envInitialized event to multiplayerScene. isMatchPlaying
 * tells a new match apart from a following round, and RestartGame and EndMultiplayer clear it so
 * the next StartMultiplayer begins again at round 1.
 */
using UnityEngine;

public class LocalMultiplayer : MonoBehaviour 
{
	public MultiplayerScene multiplayerScene;
	
	protected bool isLocalMultiplayerActive;
	protected bool isLocalMultiplayerEnv;
	
	protected bool isMatchPlaying;
	protected int currentRound;
	
	private int lastEnvironmentID = -1;

	public int CurrentRound
	{
		get { return currentRound; }
	}
	public bool IsLocalMultiplayerActive
	{
		get { return isLocalMultiplayerActive; }
	}
	
	void Start()
	{
		GameEngine.Instance.envInitialized += Instance_envInitialized;
	}

	/// <summary>
	/// The first call of a match sets round 1; each later call adds one until the match is ended or
	/// restarted.
	/// </summary>
	public void StartMultiplayer()
	{
		if (isMatchPlaying == false)
		{
			isMatchPlaying = true;
			currentRound = 1;
		}
		else
			currentRound++;

		GameEngine.Instance.rightAlignedButtonPanel.gameObject.SetActive(false);

		isLocalMultiplayerActive = true;
		isLocalMultiplayerEnv = true;

		initEnvironmentAndTimber();
	}
	
	public void EndMultiplayer()
	{
		if (isLocalMultiplayerActive)
		{
			isMatchPlaying = false;
			isLocalMultiplayerActive = false;

			GameEngine.Instance.OnLocalMultiplayerEnded();
		}
	}
	
	void Instance_envInitialized()
	{		
		// After EndMultiplayer, isLocalMultiplayerEnv is still set, so one more environment
		// initialisation is forwarded; the flag is then cleared and later ones are ignored.
		if (isLocalMultiplayerActive)
		{
			multiplayerScene.OnEnvironmentInitialized();
		}
		else if(!isLocalMultiplayerActive && isLocalMultiplayerEnv)
		{
			isLocalMultiplayerEnv = false;
			multiplayerScene.OnEnvironmentInitialized();
		}
	}
	
	public void initEnvironmentAndTimber()
	{
		// lastEnvironmentID is passed so the randomiser can avoid repeating the previous pick.
		int envID = lastEnvironmentID = GameEngine.Instance.RandomizeEnvironmentIndex (lastEnvironmentID, true);
		
		// The seed is unscaled time rounded to whole seconds: 83.6 s gives 84.
		int seed = Mathf.RoundToInt (Time.unscaledTime);

		multiplayerScene.PrepareScene(envID, seed, false, GameMode.LocalMultiplayer);
	}
	
	public void RestartGame()
	{
		isMatchPlaying = false;
		GameEngine.Instance.ResetLocalMultiplayerValues();
	}
}
