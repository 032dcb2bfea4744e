/*
 * Runs the options screen: toggles for music, sound and multiplayer search, plus resolution,
 * windowed and reset controls. The on-screen state lives in audioOn, musicOn and searchMulti.
 * OnShow loads them from MyProfilePrefs and GameEngine and snapshots them into the prev fields.
 * When a ResolutionChanger is present, toggles only call CheckApply, and SaveSettigns or
 * RestoreSettings then commits or reverts against the snapshot. Without one, the music and sound
 * toggles write their prefs at once. Each toggle ends with UpdateButtons so gamepad navigation
 * matches the visible buttons.
 */
using UnityEngine;

public class OptionsPanel : MonoBehaviour
{
	public UIButton	turnMusicOnButton;
	public UIButton	turnMusicOffButton;
	public UIButton	turnAudioOnButton;
	public UIButton	turnAudioOffButton;
	public UIButton	backButton;
	public AudioSource audioSource;

    public UIPanel optionsPanel;

    private bool audioOn = false;
    private bool musicOn = false;
    /// <summary>
    /// The prev fields form a snapshot taken in OnShow and in SaveSettigns; IsDifference and
    /// RestoreSettings compare against it.
    /// </summary>
    private bool prevAudioOn = false;
    private bool prevMusicOn = false;

	private bool searchMulti = false;
	private bool prevSearchMulti = false;

	public ResolutionChanger resChanger;
	public UIButton applyButton;
	public UIButton resetButton;
	public UIButton[] windownedButton;
	public UIButton[] resButtons;
	public UIButton[] searchMultiButton;

    public SpriteText warningText;
    /// <summary>
    /// Set to 1 when the first confirmation prompt opens and to 2 at the second prompt; ResetYes
    /// branches on it.
    /// </summary>
    private int resetPhase = 0;
    public Transform resetYesButton;
    public Transform resetNoButton;

    public void OnShow()
	{
		// A missing key reads as 1 and GetInt stores that 1, so music and sound default to on.
		if(MyProfilePrefs.GetInt("TIMBER_MUSIC", 1) == 1)
		{
			this.InitMusic(true);
		}
		else
		{
			this.InitMusic(false);
		}

		if(MyProfilePrefs.GetInt("TIMBER_SOUND", 1) == 1)
		{
            InitAudio(true);
		}
		else
		{
            InitAudio(false);
		}

		// Only the value 1 counts as on; any other value counts as off.
		if(GameEngine.Instance.SearchGameInSingle == 1)
		{
			this.InitSearchInMulti(true);
		}
		else
		{
			this.InitSearchInMulti(false);
		}

		this.prevSearchMulti = this.searchMulti;
        this.prevAudioOn = this.audioOn;
        this.prevMusicOn = this.musicOn;

		if (this.resChanger != null)
			this.resChanger.OnShow();

		this.UpdateButtons();
	}
    /// <summary>
    /// isRestore changes only the playback state and the GameEngine flag. It leaves the buttons and
    /// musicOn alone.
    /// </summary>
    public void InitMusic(bool isOn, bool isRestore = false)
    {
        // When music is already playing, the current clip and loop setting are left untouched.
        if (isOn)
        {
            if (!this.audioSource.isPlaying)
            {
                this.audioSource.loop = true;
                this.audioSource.clip = GameEngine.Instance.environment.music;
                this.audioSource.Play();
            }
        }
        else
        {
            this.audioSource.Stop();
        }
        // isRestore returns after this line, so the on/off buttons and musicOn can disagree with
        // playback until the next non-restore call.
        GameEngine.Instance.playingMusic = isOn;
        if (isRestore)
            return;

        this.turnMusicOnButton.gameObject.SetActive(!isOn);
        this.turnMusicOffButton.gameObject.SetActive(isOn);
        this.musicOn = isOn;
    }

    public void TurnMusicOn()
	{
		if (!this.audioSource.isPlaying)
		{
			this.audioSource.loop = true;
            this.audioSource.clip = GameEngine.Instance.environment.music;
			this.audioSource.Play();
		}
		GameEngine.Instance.playingMusic = true;
		this.turnMusicOnButton.gameObject.SetActive(false);
		this.turnMusicOffButton.gameObject.SetActive(true);
        this.musicOn = true;

		// With resChanger present, the pref is written later by SaveSettigns; without it, the pref
		// is written here at once.
		if(this.resChanger != null)
		{
			this.resChanger.CheckApply();
		}
		else
		{
			MyProfilePrefs.SetInt("TIMBER_MUSIC", 1);
		}

        GameEngine.Instance.playClick();
        this.UpdateButtons();

		// Focus moves to the Off button because the On button was just hidden.
		UIGamepadManager.instance.HoverFocusTo(this.turnMusicOffButton.gameObject);
	}

    public void TurnMusicOff()
	{
		this.audioSource.Stop();
		GameEngine.Instance.playingMusic = false;
		this.turnMusicOnButton.gameObject.SetActive(true);
		this.turnMusicOffButton.gameObject.SetActive(false);
        this.musicOn = false;

		if(this.resChanger != null)
		{
			this.resChanger.CheckApply();
		}
		else
		{
			MyProfilePrefs.SetInt("TIMBER_MUSIC", 0);
		}

        GameEngine.Instance.playClick();
        this.UpdateButtons();

		UIGamepadManager.instance.HoverFocusTo(this.turnMusicOnButton.gameObject);
    }
    /// <summary>
    /// Only the GameEngine flag carries the sound state; unlike music, there is no AudioSource to
    /// start or stop.
    /// </summary>
    public void InitAudio(bool isOn, bool isRestore = false)
    {
        GameEngine.Instance.playingSound = isOn;
        if (isRestore)
            return;

        this.turnAudioOnButton.gameObject.SetActive(!isOn);
        this.turnAudioOffButton.gameObject.SetActive(isOn);
        this.audioOn = isOn;
    }

    public void TurnAudioOn()
	{
		GameEngine.Instance.playingSound = true;
		this.turnAudioOnButton.gameObject.SetActive(false);
		this.turnAudioOffButton.gameObject.SetActive(true);
        this.audioOn = true;

		if(this.resChanger != null)
		{
			this.resChanger.CheckApply();
		}
		else
		{
			MyProfilePrefs.SetInt("TIMBER_SOUND", 1);
		}

        GameEngine.Instance.playClick();
        this.UpdateButtons();

		UIGamepadManager.instance.HoverFocusTo(this.turnAudioOffButton.gameObject);
	}

    public void TurnAudioOff()
	{
		GameEngine.Instance.playingSound = false;
		this.turnAudioOnButton.gameObject.SetActive(true);
		this.turnAudioOffButton.gameObject.SetActive(false);
        this.audioOn = false;

		if(this.resChanger != null)
		{
			this.resChanger.CheckApply();
		}
		else
		{
			MyProfilePrefs.SetInt("TIMBER_SOUND", 0);
		}

        GameEngine.Instance.playClick();
        this.UpdateButtons();

		UIGamepadManager.instance.HoverFocusTo(this.turnAudioOnButton.gameObject);

    }
    /// <summary>
    /// Without resChanger nothing is reverted. The calls below run without isRestore, so they also
    /// reset the visible buttons. searchMulti is left as it is.
    /// </summary>
    public void RestoreSettings()
    {
        if (this.resChanger == null)
        {
            return;
        }

        if(this.audioOn != this.prevAudioOn)
        {
            InitAudio(this.prevAudioOn);
        }
        if(this.musicOn != this.prevMusicOn)
        {
            InitMusic(this.prevMusicOn);
        }
    
        this.resChanger.RestoreSettings();
        this.audioOn = this.prevAudioOn;
        this.musicOn = this.prevMusicOn;
    }
    /// <summary>
    /// Writes the current state to MyProfilePrefs in memory and to GameEngine; writing the file is
    /// left to MyProfilePrefs.Save. Refreshing the snapshot makes IsDifference return false
    /// afterwards.
    /// </summary>
    public void SaveSettigns()
    {

        if (this.audioOn)
        {
            MyProfilePrefs.SetInt("TIMBER_SOUND", 1);
        }
        else
        {
            MyProfilePrefs.SetInt("TIMBER_SOUND", 0);
        }
        if (this.musicOn)
        {
            MyProfilePrefs.SetInt("TIMBER_MUSIC", 1);
        }
        else
        {
            MyProfilePrefs.SetInt("TIMBER_MUSIC", 0);
        }
		if(this.searchMulti)
		{
			GameEngine.Instance.SearchGameInSingle = 1;
		}
		else
		{
			GameEngine.Instance.SearchGameInSingle = 0;
		}

        this.prevAudioOn = this.audioOn;
        this.prevMusicOn = this.musicOn;
		this.prevSearchMulti = this.searchMulti;
    }

	/// <summary>
	/// Element 0 is shown while search is on and element 1 while it is off. UpdateButtons relies on
	/// this order.
	/// </summary>
	public void InitSearchInMulti(bool isOn)
    {
        this.searchMultiButton[0].gameObject.SetActive(isOn);
        this.searchMultiButton[1].gameObject.SetActive(!isOn);
        this.searchMulti = isOn;
    }

    public void SearchInMultiOn()
	{
		this.searchMultiButton[0].gameObject.SetActive(true);
		this.searchMultiButton[1].gameObject.SetActive(false);
		this.searchMulti = true;

		// The search toggle writes nothing to MyProfilePrefs; SaveSettigns commits it to
		// GameEngine.SearchGameInSingle.
		if(this.resChanger != null)
		{
			this.resChanger.CheckApply();
		}

        GameEngine.Instance.playClick();
        this.UpdateButtons();

		UIGamepadManager.instance.HoverFocusTo(this.searchMultiButton[0].gameObject);
	}

    public void SearchInMultiOff()
	{
		this.searchMultiButton[0].gameObject.SetActive(false);
		this.searchMultiButton[1].gameObject.SetActive(true);
		this.searchMulti = false;

		if(this.resChanger != null)
		{
			this.resChanger.CheckApply();
		}

        GameEngine.Instance.playClick();
        this.UpdateButtons();

		UIGamepadManager.instance.HoverFocusTo(this.searchMultiButton[1].gameObject);

    }

    public bool IsDifference()
    {
        return (this.prevAudioOn != this.audioOn || this.prevMusicOn != this.musicOn || this.prevSearchMulti != this.searchMulti);
    }
    /// <summary>
    /// Rebuilds gamepad neighbour links, since only one of each on/off button pair is active. It
    /// must run after every toggle. Without resChanger the first windowed button is linked.
    /// </summary>
    public void UpdateButtons(bool hoverAudio = false)
	{
		// audioButton is whichever sound button is visible: the Off button while sound is on, the
		// On button while it is off. musicButton below is chosen the same way.
		UIButton audioButton = this.turnAudioOffButton;
		
		if (!this.audioOn)
			audioButton = this.turnAudioOnButton;
			
		this.turnMusicOnButton.gamepadCompass.nextDown = audioButton.gameObject;
		this.turnMusicOffButton.gamepadCompass.nextDown = audioButton.gameObject;
		this.backButton.gamepadCompass.nextLeft = audioButton.gameObject;
		audioButton.gamepadCompass.nextLeft = this.resetButton.gameObject;
		this.resetButton.gamepadCompass.nextRight = audioButton.gameObject;

		UIButton musicButton = this.turnMusicOffButton;

		if (!this.musicOn)
			musicButton = this.turnMusicOnButton;
	
		this.turnAudioOnButton.gamepadCompass.nextUp = musicButton.gameObject;
		this.turnAudioOffButton.gamepadCompass.nextUp = musicButton.gameObject;
		musicButton.gamepadCompass.nextLeft = this.resetButton.gameObject;
		this.resetButton.gamepadCompass.nextUp = musicButton.gameObject;

		UIButton windowedButton = this.windownedButton[0];

		// Element 1 is chosen only when resChanger exists and reports that the game is not
		// windowed.
		if (this.resChanger != null && !this.resChanger.IsWindowned)
			windowedButton = this.windownedButton[1];

		UIButton searchButton = this.searchMultiButton[0];

		if (!this.searchMulti)
			searchButton = this.searchMultiButton[1];

		searchButton.gamepadCompass.nextUp = windowedButton.gameObject;
		searchButton.gamepadCompass.nextDown = musicButton.gameObject;
		windowedButton.gamepadCompass.nextDown = searchButton.gameObject;
		musicButton.gamepadCompass.nextUp = searchButton.gameObject;

		// Picks the first visible resolution button. If both are hidden, navigation skips the
		// resolution row, links Back straight to the windowed button and makes that button the
		// panel's default hover.
		UIButton resolutionButton = this.resButtons[0];

		if (resolutionButton.controlState == UIButton.CONTROL_STATE.HIDE)
		{
			if (this.resButtons[1].controlState != UIButton.CONTROL_STATE.HIDE)
			{
				resolutionButton = this.resButtons[1];
			}
			else
			{
				resolutionButton = null;
			}
		}

		if (resolutionButton != null)
		{
			resolutionButton.gamepadCompass.nextDown = windowedButton.gameObject;
			windowedButton.gamepadCompass.nextUp = resolutionButton.gameObject;
			this.backButton.gamepadCompass.nextDown = resolutionButton.gameObject;
			this.optionsPanel.buttonToHover = resolutionButton.gameObject;
		}
		else
		{
			windowedButton.gamepadCompass.nextUp = this.backButton.gameObject;
			this.backButton.gamepadCompass.nextDown = windowedButton.gameObject;
			this.optionsPanel.buttonToHover = windowedButton.gameObject;
		}

		// Each resolution button links left and right to the other only while the other is
		// visible; otherwise its sideways links are cleared.
		if (this.resButtons[0].controlState == UIButton.CONTROL_STATE.HIDE)
		{
			this.resButtons[1].gamepadCompass.nextLeft = null;
			this.resButtons[1].gamepadCompass.nextRight = null;
		}
		else
		{
			this.resButtons[1].gamepadCompass.nextLeft = this.resButtons[0].gameObject;
			this.resButtons[1].gamepadCompass.nextRight = this.resButtons[0].gameObject;
		}

		if (this.resButtons[1].controlState == UIButton.CONTROL_STATE.HIDE)
		{
			this.resButtons[0].gamepadCompass.nextLeft = null;
			this.resButtons[0].gamepadCompass.nextRight = null;
		}
		else
		{
			this.resButtons[0].gamepadCompass.nextLeft = this.resButtons[1].gameObject;
			this.resButtons[0].gamepadCompass.nextRight = this.resButtons[1].gameObject;
		}

		// When Apply is hidden, Back sits directly below the audio and reset buttons; when Apply
		// is shown, it sits between them. hoverAudio only takes effect in the hidden case.
		if (this.applyButton.controlState == UIButton.CONTROL_STATE.HIDE)
		{
			audioButton.gamepadCompass.nextDown = this.backButton.gameObject;
			this.backButton.gamepadCompass.nextUp = audioButton.gameObject;
			this.resetButton.gamepadCompass.nextDown = this.backButton.gameObject;

			if (hoverAudio)
				UIGamepadManager.instance.HoverFocusTo(audioButton.gameObject, false);
		}
		else
		{
			audioButton.gamepadCompass.nextDown = this.applyButton.gameObject;
			this.backButton.gamepadCompass.nextUp = this.applyButton.gameObject;
			this.backButton.gamepadCompass.nextLeft = this.applyButton.gameObject;
			this.applyButton.gamepadCompass.nextUp = audioButton.gameObject;
			this.resetButton.gamepadCompass.nextDown = this.applyButton.gameObject;
		}
	}

    public void OnResetButton()
    {
        resetPhase = 1;
        warningText.Text = "Are you sure you want to clear your skill & rank in leaderboards?";
        // In the first prompt, Yes sits on the left (x = -2.2) and No on the right (x = 2.2).
        resetYesButton.localPosition = new Vector3(-2.2f, -3f,0);
        resetNoButton.localPosition = new Vector3(2.2f, -3f, 0);
        GameEngine.Instance.BringInPanel(PanelId.GrayPanel);
        GameEngine.Instance.BringInPanel(PanelId.ResetPanel);
    }
    public void ResetYes()
    {
        if(resetPhase == 1)
        {
            // The second prompt swaps the two buttons and focuses No, so a press at the spot where
            // Yes just was now lands on No.
            resetYesButton.localPosition = new Vector3(2.2f, -3f, 0);
            resetNoButton.localPosition = new Vector3(-2.2f, -3f, 0);
            resetPhase = 2;
            warningText.Text = "This action cannot be undone, are you really sure?";
            UIGamepadManager.instance.HoverFocusTo(resetNoButton.gameObject, false);
        }
        else
        {
            // Any phase other than 1 performs the reset. OnResetButton sets the phase back to 1
            // each time the dialog opens, so the phase stays at 2 after a completed reset.
            GameEngine.Instance.ResetSkill();
            GameEngine.Instance.DismissPanel(PanelId.GrayPanel);
            GameEngine.Instance.DismissPanel(PanelId.ResetPanel);
            UIGamepadManager.instance.HoverFocusTo(resetButton.gameObject, false);
        }
    }
    public void ResetNo()
    {
        GameEngine.Instance.DismissPanel(PanelId.GrayPanel);
        GameEngine.Instance.DismissPanel(PanelId.ResetPanel);
        UIGamepadManager.instance.HoverFocusTo(resetButton.gameObject, false);
    }
}
