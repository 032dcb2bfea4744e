/*
 * Tracks whether the Steam overlay is open by listening for GameOverlayActivated_t. It mirrors
 * that state into TeamUtility.IO.InputAdapter.isOverlay for input code. The state reads false
 * until the first event and stays false if Steam was not initialized.
 */
using UnityEngine;
using Steamworks;

public class SteamUtilities {

	private CGameID m_GameID;

	protected Callback<GameOverlayActivated_t> m_GameOverlayActivated;

	private bool isOverlayActive;
	// ACCESSORS

	public bool IsOverlayActive {
		get { return isOverlayActive; }
	}



	public SteamUtilities () 
	{
		isOverlayActive = false;
		if (SteamManager.Initialized) CreateCallbacks ();
	}

	// @CALLBACKS

	private void CreateCallbacks ()
	{
		m_GameID = new CGameID (SteamUtils.GetAppID ());
		m_GameOverlayActivated = Callback<GameOverlayActivated_t>.Create (OnGameOverlayActivated);
	}


	private void OnGameOverlayActivated (GameOverlayActivated_t pCallback)


	{
		// m_bActive is a byte flag, where any nonzero value means the overlay is shown.
		if( pCallback.m_bActive != 0 ){
			TeamUtility.IO.InputAdapter.isOverlay = true;
			isOverlayActive = true;
			if (Platform.Current.AllowDebug) Debug.Log("Steam Overlay has been activated");
		} else {
			TeamUtility.IO.InputAdapter.isOverlay = false;
			isOverlayActive = false;
			if (Platform.Current.AllowDebug) Debug.Log("Steam Overlay has been closed");
		}
	}


}
