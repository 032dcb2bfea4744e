/*
 * Places the local multiplayer back button vertically, according to the screen's shape and the
 * player count.
 */
using UnityEngine;

public class LocalMultiplayerBackButtonPanel : MonoBehaviour 
{
	public EZScreenPlacement multiBackPlacement;

	public UIPanel panel;
	public UIButton button;

	// Use this for initialization
	void Start () 
	{
	    UpdatePosition();	
	}
	
	public void UpdatePosition()
	{
        if (Camera.main == null)
            return;

		multiBackPlacement.UpdateCamera();

		// Aspects below 1.5, such as 4:3 at 1.33, get one pair of heights; wider screens such as
		// 16:9 get another. Within each pair, the height depends on IsMultiForFour.
		if (Camera.main.aspect < 1.5f)
		{
			Vector3 tmp = button.transform.parent.localPosition;

			if (GameEngine.Instance.IsMultiForFour)
				tmp.y = -5.55f;
			else
				tmp.y = -6.088f;
			
			button.transform.parent.localPosition = tmp;
		}
		else
		{
			Vector3 tmp = button.transform.parent.localPosition;

			if (GameEngine.Instance.IsMultiForFour)
				tmp.y = -5.3f;
			else
				tmp.y = -8.93f;
			
			button.transform.parent.localPosition = tmp;
		}
	}
}
