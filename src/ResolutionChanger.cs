using UnityEngine;

/// <summary>
/// The resolution and windowed choice of the options screen. Nothing changes until Apply; the apply
/// panel then counts down, and the change is kept with Yes or reverted with No or when time runs out.
/// </summary>
public class ResolutionChanger : MonoBehaviour
{
	public OptionsPanel optionsPanel;
	public ApplyPanel applyPanel;
	/// <summary>Steps to the previous and the next resolution.</summary>
	public UIButton[] resButtons;
	/// <summary>Shown while windowed (switches to full screen), and while full screen (switches to windowed).</summary>
	public UIButton[] windownedButton;
	public UIButton applyButton;
	public SpriteText resolutionText;

	private int index;
	private int shownIndex;
	private bool windowed;
	private bool shownWindowed;

	public bool IsWindowned
	{
		get { return windowed; }
	}

	public void OnShow()
	{
		index = Mathf.Max(0, System.Array.FindIndex(Screen.resolutions, r => r.width == Screen.width && r.height == Screen.height));
		windowed = !Screen.fullScreen;
		shownIndex = index;
		shownWindowed = windowed;
		UpdateButtons();
	}

	public void PrevResolution()
	{
		Step(-1);
	}

	public void NextResolution()
	{
		Step(1);
	}

	private void Step(int direction)
	{
		index = Mathf.Clamp(index + direction, 0, Screen.resolutions.Length - 1);
		Changed();
	}

	public void SetFullScreen()
	{
		windowed = false;
		Changed();
	}

	public void SetWindowed()
	{
		windowed = true;
		Changed();
	}

	private void Changed()
	{
		GameEngine.Instance.playClick();
		UpdateButtons();
		optionsPanel.UpdateButtons();
	}

	/// <summary>
	/// A resolution button at an end of the list is hidden.
	/// </summary>
	private void UpdateButtons()
	{
		var resolutions = Screen.resolutions;
		resolutionText.Text = resolutions[index].ToString();
		resButtons[0].SetControlState(index > 0 ? UIButton.CONTROL_STATE.NORMAL : UIButton.CONTROL_STATE.HIDE);
		resButtons[1].SetControlState(index < resolutions.Length - 1 ? UIButton.CONTROL_STATE.NORMAL : UIButton.CONTROL_STATE.HIDE);
		windownedButton[0].gameObject.SetActive(windowed);
		windownedButton[1].gameObject.SetActive(!windowed);
		CheckApply();
	}

	/// <summary>
	/// The Apply button shows only while something differs from what was shown.
	/// </summary>
	public void CheckApply()
	{
		bool differs = index != shownIndex || windowed != shownWindowed || optionsPanel.IsDifference();
		applyButton.SetControlState(differs ? UIButton.CONTROL_STATE.NORMAL : UIButton.CONTROL_STATE.HIDE);
	}

	public void Apply()
	{
		SetScreen();
		GameEngine.Instance.playClick();
		GameEngine.Instance.BringInPanel(PanelId.ApplyPanel);
		applyPanel.OnShow();
	}

	public void ApplyYes()
	{
		shownIndex = index;
		shownWindowed = windowed;
		optionsPanel.SaveSettigns();
		MyProfilePrefs.Save();
		GameEngine.Instance.DismissPanel(PanelId.ApplyPanel);
		CheckApply();
		optionsPanel.UpdateButtons();
	}

	public void ApplyNo()
	{
		optionsPanel.RestoreSettings();
		SetScreen();
		GameEngine.Instance.DismissPanel(PanelId.ApplyPanel);
		optionsPanel.UpdateButtons();
	}

	public void RestoreSettings()
	{
		index = shownIndex;
		windowed = shownWindowed;
		UpdateButtons();
	}

	private void SetScreen()
	{
		var resolution = Screen.resolutions[index];
		Screen.SetResolution(resolution.width, resolution.height, !windowed);
	}
}
