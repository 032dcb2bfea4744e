/*
 * Pages through three help panels with Next and Prev buttons. activePanel tracks the shown page
 * from 0 to 2, and the buttons are enabled or disabled to match.
 */
using UnityEngine;

public class HelpPanel : MonoBehaviour
{
	public UIButton nextBtn;
    public UIButton prevBtn;
	
	public UIPanel helpPanel_1;
	public UIPanel helpPanel_2;
	public UIPanel helpPanel_3;
	
	int activePanel = 0;
	
	
	
	public void OnShow()
	{
		// Resets to page 0: the first panel sits at the origin and the other two are offset 36
		// units along x, ready to be brought in.
		helpPanel_1.transform.localPosition = new Vector3(0, 0, 0);
		helpPanel_2.transform.localPosition = new Vector3(36, 0, 0);
		helpPanel_3.transform.localPosition = new Vector3(36, 0, 0);
		activePanel = 0;
		UpdateButtons();
	}
	
	/// <summary>
	/// activePanel has no bounds check here. It stays within 0 to 2 only because UpdateButtons
	/// disables Next on the last page and Prev on the first.
	/// </summary>
	public void NextButton()
	{
		if(activePanel == 0)
		{
			helpPanel_1.Dismiss();
			helpPanel_2.BringIn();
		}
		else
		{
			helpPanel_2.DismissBack();
			helpPanel_3.BringIn();
		}
		activePanel++;
		
		UpdateButtons();
        GameEngine.Instance.playClick();
	}
	
	public void PrevButton()
	{
        if(activePanel == 1)
		{
			helpPanel_2.Dismiss();
			helpPanel_1.BringIn();
		}	
		else
		{
			helpPanel_2.BringIn();
			helpPanel_3.Dismiss();
		}
		activePanel--;
		
		UpdateButtons();
        GameEngine.Instance.playClick();
	}

	void UpdateButtons()
	{
		switch (activePanel)
		{
		case 0:
			nextBtn.SetControlState(UIButton.CONTROL_STATE.NORMAL);
			prevBtn.SetControlState(UIButton.CONTROL_STATE.DISABLED);

			// At each end, focus moves to the one button that is still enabled.
			UIGamepadManager.instance.HoverFocusTo(nextBtn.gameObject, false);
			break;
		case 1:
			nextBtn.SetControlState(UIButton.CONTROL_STATE.NORMAL);
			prevBtn.SetControlState(UIButton.CONTROL_STATE.NORMAL);
			break;
		case 2:
			nextBtn.SetControlState(UIButton.CONTROL_STATE.DISABLED);
			prevBtn.SetControlState(UIButton.CONTROL_STATE.NORMAL);

			UIGamepadManager.instance.HoverFocusTo(prevBtn.gameObject, false);
			break;
		}
	}
}
