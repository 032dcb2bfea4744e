/*
 * Drives the options screen's music and sound toggles, each shown as an On/Off button pair with
 * only one button active. OnShow reads the saved TIMBER_MUSIC and TIMBER_SOUND values, treating a
 * missing key as on, and passes them to InitMusic and InitAudio. Those methods set GameEngine's
 * playingMusic or playingSound flag, show the matching button and rewire gamepad navigation, but
 * they save nothing. The Turn methods are button handlers that apply a fixed state, save it, play
 * a click and move gamepad focus.
 */
using UnityEngine;

public class GameOptionsPanel : MonoBehaviour
{
	public UIButton turnMusicOnButton;
	
	public UIButton turnMusicOffButton;
    public UIButton turnAudioOnButton;
    public UIButton turnAudioOffButton;
    public UIButton backButton;

    public AudioSource audioSource;
    public UIPanel optionsPanel;

    private bool audioOn;
    private bool musicOn;

    /// <summary>
    /// Snapshot of both states, taken at the end of OnShow after both Init calls have run.
    /// </summary>
    private bool prevAudioOn;
    private bool prevMusicOn;

    public void OnShow()
	{
		if (MyProfilePrefs.GetInt("TIMBER_MUSIC", 1) == 1)
		{
			InitMusic(true);
		}
		else
		{
			InitMusic(false);
		}
		
		if (MyProfilePrefs.GetInt("TIMBER_SOUND", 1) == 1)
		{
			InitAudio(true);
		}
		else
		{
			InitAudio(false);
		}

        prevAudioOn = audioOn;
        prevMusicOn = musicOn;
	}

    /// <summary>
    /// Playback starts only if the source is not already playing, so reopening the panel doesn't
    /// restart the track; the current environment's music clip then loops.
    /// </summary>
    public void InitMusic(bool isOn, bool isRestore = false)
    {
        if (isOn)
        {
            if (!audioSource.isPlaying)
            {
                audioSource.loop = true;
                audioSource.clip = GameEngine.Instance.environment.music;
                audioSource.Play();
            }
        }
        else
        {
            audioSource.Stop();
        }

        GameEngine.Instance.playingMusic = isOn;

        // A restore call stops here, after playback and the engine flag are set but before any
        // button or navigation change; musicOn is left untouched.
        if (isRestore)
            return;

        turnMusicOnButton.gameObject.SetActive(!isOn);
        turnMusicOffButton.gameObject.SetActive(isOn);

        // The target is whichever button of the pair is now visible: Off when music is on, On when
        // it is off. Up from either audio button and down from Back lead to it, so gamepad
        // navigation never lands on the hidden button.
        GameObject buttonToHover = turnMusicOnButton.gameObject;
        if (isOn) buttonToHover = turnMusicOffButton.gameObject;

        turnAudioOnButton.gamepadCompass.nextUp = buttonToHover;
        turnAudioOffButton.gamepadCompass.nextUp = buttonToHover;
        backButton.gamepadCompass.nextDown = buttonToHover;

        optionsPanel.buttonToHover = buttonToHover;
        musicOn = isOn;
    }

	/// <summary>
	/// Pressed while music is off. The On button is about to hide, so focus is moved at the end to
	/// the newly shown Off button.
	/// </summary>
	public void TurnMusicOn()
	{
        if (!audioSource.isPlaying)
        {
            audioSource.loop = true;
            audioSource.clip = GameEngine.Instance.environment.music;
            audioSource.Play();
        }

        GameEngine.Instance.playingMusic = true;

        turnMusicOnButton.gameObject.SetActive(false);
        turnMusicOffButton.gameObject.SetActive(true);

        turnAudioOnButton.gamepadCompass.nextUp = turnMusicOffButton.gameObject;
        turnAudioOffButton.gamepadCompass.nextUp = turnMusicOffButton.gameObject; 
        backButton.gamepadCompass.nextDown = turnMusicOffButton.gameObject;

        optionsPanel.buttonToHover = turnMusicOffButton.gameObject;
        musicOn = true;

        // OnShow reads this saved value back the next time the panel opens.
        MyProfilePrefs.SetInt("TIMBER_MUSIC", 1);
        GameEngine.Instance.playClick();

        UIGamepadManager.instance.HoverFocusTo(turnMusicOffButton.gameObject, false);
	}

	/// <summary>
	/// Mirror of TurnMusicOn: stops playback, shows the On button, points navigation and hover at
	/// it and saves 0.
	/// </summary>
	public void TurnMusicOff()
	{
        audioSource.Stop();

        GameEngine.Instance.playingMusic = false;

        turnMusicOnButton.gameObject.SetActive(true);
        turnMusicOffButton.gameObject.SetActive(false);

        turnAudioOnButton.gamepadCompass.nextUp = turnMusicOnButton.gameObject;
        turnAudioOffButton.gamepadCompass.nextUp = turnMusicOnButton.gameObject;
        backButton.gamepadCompass.nextDown = turnMusicOnButton.gameObject;

        optionsPanel.buttonToHover = turnMusicOnButton.gameObject;
        musicOn = false;

        MyProfilePrefs.SetInt("TIMBER_MUSIC", 0);
        GameEngine.Instance.playClick();

        UIGamepadManager.instance.HoverFocusTo(turnMusicOnButton.gameObject, false);
	}

    /// <summary>
    /// Sound has no playback to start, so only the engine flag changes. Unlike InitMusic, this
    /// leaves optionsPanel.buttonToHover alone and links down from both music buttons and up from
    /// Back to the visible audio button.
    /// </summary>
    public void InitAudio(bool isOn, bool isRestore = false)
    {
        GameEngine.Instance.playingSound = isOn;

        if (isRestore)
            return;

        turnAudioOnButton.gameObject.SetActive(!isOn);
        turnAudioOffButton.gameObject.SetActive(isOn);

        GameObject buttonToHover = turnAudioOnButton.gameObject;
        if (isOn) buttonToHover = turnAudioOffButton.gameObject;

        turnMusicOnButton.gamepadCompass.nextDown = buttonToHover;
        turnMusicOffButton.gamepadCompass.nextDown = buttonToHover;
        backButton.gamepadCompass.nextUp = buttonToHover;

        audioOn = isOn;
    }

	public void TurnAudioOn()
	{
        GameEngine.Instance.playingSound = true;

        turnAudioOnButton.gameObject.SetActive(false);
        turnAudioOffButton.gameObject.SetActive(true);

        turnMusicOnButton.gamepadCompass.nextDown = turnAudioOffButton.gameObject;
        turnMusicOffButton.gamepadCompass.nextDown = turnAudioOffButton.gameObject;
        backButton.gamepadCompass.nextUp = turnAudioOffButton.gameObject;

        // nextLeft is retargeted only when a left link already exists, so a Back button without
        // one keeps none.
        if (backButton.gamepadCompass.nextLeft != null)
            backButton.gamepadCompass.nextLeft = turnAudioOffButton.gameObject;

        audioOn = true;

        MyProfilePrefs.SetInt("TIMBER_SOUND", 1);
        GameEngine.Instance.playClick();

        UIGamepadManager.instance.HoverFocusTo(turnAudioOffButton.gameObject, false);
	}

	/// <summary>
	/// Mirror of TurnAudioOn for the off state, saving 0 under TIMBER_SOUND.
	/// </summary>
	public void TurnAudioOff()
	{
        GameEngine.Instance.playingSound = false;

        turnAudioOnButton.gameObject.SetActive(true);
        turnAudioOffButton.gameObject.SetActive(false);

        turnMusicOnButton.gamepadCompass.nextDown = turnAudioOnButton.gameObject;
        turnMusicOffButton.gamepadCompass.nextDown = turnAudioOnButton.gameObject;
        backButton.gamepadCompass.nextUp = turnAudioOnButton.gameObject;

        if (backButton.gamepadCompass.nextLeft != null)
            backButton.gamepadCompass.nextLeft = turnAudioOnButton.gameObject;

        audioOn = false;

        MyProfilePrefs.SetInt("TIMBER_SOUND", 0);
        GameEngine.Instance.playClick();

        UIGamepadManager.instance.HoverFocusTo(turnAudioOnButton.gameObject, false);
	}
}
