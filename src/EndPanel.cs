/*
 * Fills in the end-of-round or end-of-game panel from per-player best, score and win arrays, and
 * shows the rank change after network games. UpdateStats first hides every slot. In four-player
 * multiplayer it fills every slot in order. Otherwise it maps player 0 to slot 0 and player 1 to
 * slot 3. Winners and the top win counts get the engine's done colour. On game over it shows the
 * winner's cup and, for network games, a placeholder rank line. OnRankUpdated, subscribed to the
 * avatar panel in Start, later replaces that line with the signed difference between lastRankValue
 * and the new rank.
 */
using UnityEngine;

public class EndPanel : MonoBehaviour
{
    public UIPanel panel;
    public SpriteText[] bestTexts;
    public SpriteText[] scoreTexts;
    public SpriteText[] winTexts;
    public SpriteText rankUpText;
    public MeshRenderer[] avatars;

    /// <summary>
    /// The slot count comes from bestTexts. scoreTexts, winTexts, winLoseTexts and pucharki are
    /// indexed up to this count, so each must be at least as long.
    /// </summary>
    protected int panelPlayerCount;

    public Transform winLoseTextsTransform;
    public GameObject gameOverBkg;
    public GameObject roundOverBkg;
    public GameObject[] pucharki;
    public SpriteText[] winLoseTexts;

    /// <summary>
    /// The previous rank used for the rank-change delta. It starts at -1, and a value of 0
    /// suppresses the delta.
    /// </summary>
    public int lastRankValue = -1;
    private string winString = "You win";
    private string loseString = "You lose";

    private void Awake()
    {
        panelPlayerCount = bestTexts.Length;
    }

    private void Start()
    {
        GameEngine.Instance.avatarPanel.onRankUpdated += OnRankUpdated;
    }

    private void HideAllTextsAndCups()
    {
        for (int i = 0; i < panelPlayerCount; i++)
        {
            bestTexts[i].gameObject.SetActive(false);
            scoreTexts[i].gameObject.SetActive(false);
            winTexts[i].gameObject.SetActive(false);
            winLoseTexts[i].gameObject.SetActive(false);
            pucharki[i].SetActive(false);
        }
    }

    /// <summary>
    /// In four-player mode bests, scores and wins need one entry per slot, and winPlayerId indexes
    /// pucharki directly. Otherwise only entries 0 and 1 are read.
    /// </summary>
    public void UpdateStats(int[] bests, int[] scores, int[] wins, int winPlayerId, bool isGameOver)
    {
        HideAllTextsAndCups();

        Color wc = Color.white;
        Color ws = Color.white;

        if (GameEngine.Instance.IsMultiForFour)
        {
            for (int i = 0; i < panelPlayerCount; i++)
            {
                bestTexts[i].gameObject.SetActive(true);
                scoreTexts[i].gameObject.SetActive(true);
                winTexts[i].gameObject.SetActive(true);
                bestTexts[i].Text = bests[i].ToString();
                scoreTexts[i].Text = scores[i].ToString();
                winTexts[i].Text = string.Format("{0}/3", wins[i]);

                ws = winPlayerId == i ? GameEngine.Instance.doneConditionColor : GameEngine.Instance.undoneConditionColor;
                // Every player tied at the highest win count gets the done colour. For example,
                // wins of {2,2,1,0} colour the first two players.
                wc = wins[i] == Mathf.Max(wins) ? GameEngine.Instance.doneConditionColor : GameEngine.Instance.undoneConditionColor;

                scoreTexts[i].Color = ws;
                winTexts[i].Color = wc;

                winLoseTexts[i].gameObject.SetActive(true);

                winLoseTexts[i].Text = winPlayerId == i ? winString : loseString;

                winLoseTexts[i].Color = ws;
            }
            if (GameEngine.Instance.mode == GameMode.NetworkMultiplayer)
            {
                // Network games keep only slot 0's win/lose label and hide the labels from index 1
                // up.
                for (int i = 1; i < panelPlayerCount; i++)
                {
                    winLoseTexts[i].gameObject.SetActive(false);
                }

                // In network games with eight players, the labels keep whatever position they
                // already had.
                if (GameEngine.TimbermillMode != TimbermillGameMode.EightPlayers)
                {
                    winLoseTextsTransform.localPosition = new Vector3(0, 4, 0);
                }
            }
            else
            {
                winLoseTextsTransform.localPosition = new Vector3(0, -8, 0);
            }
        }
        else
        {
            for (int i = 0; i < panelPlayerCount; i++)
            {
                bool render = false;
                int idx = 0;

                // Only players 0 and 1 are shown: player 0 fills slot 0 and player 1 fills slot 3.
                if (i == 0 || i == 1)
                {
                    render = true;
                    if (i == 1)
                    {
                        idx = 3;
                    }
                }

                if (render)
                {
                    bestTexts[idx].gameObject.SetActive(true);
                    scoreTexts[idx].gameObject.SetActive(true);
                    winTexts[idx].gameObject.SetActive(true);
                    bestTexts[idx].Text = bests[i].ToString();
                    scoreTexts[idx].Text = scores[i].ToString();
                    winTexts[idx].Text = string.Format("{0}/3", wins[i]);

                    ws = winPlayerId == i ? GameEngine.Instance.doneConditionColor : GameEngine.Instance.undoneConditionColor;
                    wc = wins[i] == Mathf.Max(wins) ? GameEngine.Instance.doneConditionColor : GameEngine.Instance.undoneConditionColor;

                    scoreTexts[idx].Color = ws;
                    winTexts[idx].Color = wc;

                    // Win/lose labels use their own indices: slot 0 maps to label 1 and slot 3
                    // maps to label 2.
                    int label = 0;
                    if (idx == 0)
                    {
                        label = 1;
                    }
                    else if (idx == 3)
                    {
                        label = 2;
                    }

                    winLoseTexts[label].gameObject.SetActive(true);

                    winLoseTexts[label].Text = winPlayerId == i ? winString : loseString;

                    winLoseTexts[label].Color = ws;
                }
            }
            if (GameEngine.Instance.mode == GameMode.NetworkMultiplayer)
            {
                // Label 2 belongs to player 1, so network two-player games show only player 0's
                // result.
                winLoseTexts[2].gameObject.SetActive(false);
            }
        }

        if (isGameOver)
        {
            gameOverBkg.SetActive(true);
            roundOverBkg.SetActive(false);

            if (GameEngine.Instance.IsMultiForFour)
            {
                pucharki[winPlayerId].SetActive(true);
            }
            else
            {
                // The two-player cups follow the same layout as the labels: cup 1 is player 0's
                // and cup 2 is player 1's.
                if (winPlayerId == 0)
                {
                    pucharki[1].SetActive(true);
                }
                else
                {
                    pucharki[2].SetActive(true);
                }
            }

            if (GameEngine.Instance.mode == GameMode.NetworkMultiplayer)
            {
                rankUpText.transform.parent.gameObject.SetActive(true);
                rankUpText.Color = Color.white;
                // The dash stays until OnRankUpdated writes a non-zero change.
                rankUpText.Text = string.Format("-");
            }
            else
            {
                rankUpText.transform.parent.gameObject.SetActive(false);
            }
        }
        else
        {
            gameOverBkg.SetActive(false);
            roundOverBkg.SetActive(true);

            // Round-over screens never show the rank line.
            rankUpText.transform.parent.gameObject.SetActive(false);
        }
    }

    void OnRankUpdated(int newRank, int isGreater)
    {
        if (GameEngine.Instance.mode == GameMode.NetworkMultiplayer)
        {
            // A positive delta means a better, lower rank. For example, going from 150 to 120
            // gives "+30", and going from 120 to 150 gives "-30".
            int delta = lastRankValue - newRank;

            // A previous rank of 0 forces the delta to 0. Neither branch below runs then, so the
            // text stays unchanged.
            if (lastRankValue == 0)
            {
                delta = 0;
            }

            if (delta > 0)
            {
                rankUpText.Color = GameEngine.Instance.doneConditionColor;
                rankUpText.Text = string.Format("+{0}", delta);
            }
            else if (delta < 0)
            {
                rankUpText.Color = GameEngine.Instance.undoneConditionColor;
                rankUpText.Text = string.Format("{0}", delta);
            }
        }
    }
}
