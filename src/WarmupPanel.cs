/*
 * Shows a round intro on a sprite-text panel: the round number, a 3-2-1 countdown, then GO, then
 * nothing. PlayNextRound drives this from a coroutine and calls the callback with 0, 1 and 2 at
 * the start, at GO and at the end.
 */
using UnityEngine;
using System.Collections;

public class WarmupPanel : MonoBehaviour
{
	public enum Text
	{
		Round,
		RoundNumber,
		Countdown,
		GO
	}

	public enum State
	{
		RoundVisible,
		Countdown,
		GO,
		Hidden
	}

	/// <summary>
	/// Indexed by the Text enum, so entries must be in Round, RoundNumber, Countdown, GO order.
	/// </summary>
	public SpriteText[] texts;
	public State state;
	public UIPanel panel;
	public float countdownTime = 1f;
	public float goTime = 0.5f;
	
	void Start(){
		SetState(State.Hidden);
	}

	public void SetActive(Text text, bool state)
	{
		texts[(int)text].gameObject.SetActive(state);
	}

	public void SetState(State state,int val=0)
	{
		switch( state)
		{
			case State.RoundVisible:
				SetActive( Text.Round, true);
				SetActive( Text.RoundNumber, true);
				SetActive( Text.Countdown, false);
				SetActive( Text.GO, false);
				texts[(int)Text.RoundNumber].Text = val.ToString();
			break;
			// Leaves the round texts as they are, so the round number stays visible under the
			// count.
			case State.Countdown:
				SetActive( Text.Countdown, true);
				texts[(int)Text.Countdown].Text = val.ToString();
				GameEngine.Instance.PlayCountdown(val);
			break;
			case State.GO:
				SetActive( Text.Round, false);
				SetActive( Text.RoundNumber, false);
				SetActive( Text.Countdown, false);
				SetActive( Text.GO, true);
				GameEngine.Instance.PlayCountdown(0);
			break;
			case State.Hidden:
				SetActive( Text.Round, false);
				SetActive( Text.RoundNumber, false);
				SetActive( Text.Countdown, false);
				SetActive( Text.GO, false);
			break;
		}
	}
	
	public void Hide()
	{
		// Stopping coroutines first means a running warmup never delivers its remaining callbacks.
		StopAllCoroutines();
		SetState(State.Hidden);
		GameEngine.Instance.DismissPanel(PanelId.WarmupPanel, null);
	}

	public void PlayNextRound(int round, System.Action<int> onWarmupFinished){
		StartCoroutine( PlayNextRoundCoroutine(round, onWarmupFinished) );
	}

	protected IEnumerator PlayNextRoundCoroutine(int round, System.Action<int> onWarmupFinished)
	{
		SetState(State.RoundVisible, round);

		onWarmupFinished(0);

		// With the defaults (1 s, 0.5 s): 3 shows at 1.3 s, 2 at 2.3 s, 1 at 3.3 s, GO at 4.3 s
		// and hidden at 4.8 s.
		yield return new WaitForSeconds(countdownTime + 0.3f);
		SetState(State.Countdown, 3);
		
		yield return new WaitForSeconds(countdownTime);
		SetState(State.Countdown, 2);
		yield return new WaitForSeconds(countdownTime);
		SetState(State.Countdown, 1);
		
		yield return new WaitForSeconds(countdownTime);

		SetState(State.GO);
		
		onWarmupFinished(1);
		yield return new WaitForSeconds(goTime);
		SetState(State.Hidden);
		onWarmupFinished(2);

	}
}
