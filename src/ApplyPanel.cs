/*
 * Runs a ten-second countdown each time the panel is shown and rewrites the warning text as each
 * second passes. If the countdown finishes, the resolution change is reverted through
 * ResolutionChanger.ApplyNo. ApplyYes and ApplyNo stop the countdown first and then forward the
 * player's choice.
 */
using UnityEngine;
using System.Collections;

public class ApplyPanel : MonoBehaviour {
	public ResolutionChanger resChanger;
	public SpriteText warningText;
	
	public void OnShow()
    {
        // Showing the panel again while a countdown is running starts it over at ten seconds.
        StopAllCoroutines();
        StartCoroutine(Wait());
    }

    private IEnumerator Wait()
    {
        int seconds = 10;
        float time = (float)seconds;
        warningText.Text = string.Format("Reset in {0} seconds.", seconds);
        do
        {
            yield return null;
            time -= Time.deltaTime;
            // Each time the remaining time drops below the next whole second, the shown count goes
            // down by one. For example, at time 8.97 the count of 10 becomes 9.
            if (time < seconds - 1)
            {
                seconds--;
                if (seconds > 0)
                {
                    warningText.Text = string.Format("Reset in {0} seconds.", seconds);
                }
            }
        } while (time > 0f);
        resChanger.ApplyNo();
    }
	
	public void ApplyYes()
	{
		StopAllCoroutines();
		resChanger.ApplyYes();
	}
	
	public void ApplyNo()
	{
		StopAllCoroutines();
		resChanger.ApplyNo();
	}
}
