/*
 * Slides the taps panel in and shows one tap object per local player, lined up on x with that
 * player's tree. Single-player and network play use only the first object, placed at its parent's
 * origin. Local multiplayer shows every object at the four-tree positions, or the first two at the
 * two-tree positions. Other modes leave the objects unchanged.
 */
using UnityEngine;

/// <summary>
/// Taps panel.
/// </summary>
public class TapsPanel : MonoBehaviour
{
  public UIPanel tapsPanel;
  public GameObject[] tapObjs;

  /// <summary>
  /// Setup taps panel depending on game mode.
  /// </summary>
  /// <param name="gameMode">Game mode.</param>
  public void Setup(GameMode gameMode, float posDif)
  {
    // The base offset of -12 is shifted further by posDif, so a posDif of 3 gives -15.
    GameEngine.Instance.ReposTransitions(tapsPanel, UIPanelManager.SHOW_MODE.ANIMATION, -12.0f - posDif, true);
    
    switch (gameMode)
    {
      case GameMode.SinglePlayer:
      case GameMode.NetworkMultiplayer:
        // Only the position is reset here, and the active state of element 0 is left as it is.
        tapObjs[0].transform.localPosition = Vector3.zero;
        for(int i = 1; i < tapObjs.Length; i++)
        {
          tapObjs[i].SetActive(false);
        }
        break;
      case GameMode.LocalMultiplayer:
        if(GameEngine.Instance.IsMultiForFour)
        {
          for(int i = 0; i < tapObjs.Length; i++)
          {
            tapObjs[i].SetActive(true);
            // Only the world x is copied, and y and z are kept. tree4_Position must have at least
            // as many entries as tapObjs.
            float x = GameEngine.Instance.environment.tree4_Position[i].position.x;
            Vector3 temp = tapObjs[i].transform.position;
            temp.x = x;
            tapObjs[i].transform.position = temp;
          }
        }
        else
        {
          for(int i = 0; i < tapObjs.Length; i++)
          {
            // The two-player layout uses only the first two objects and treePosition entries 0 and
            // 1.
            if(i < 2)
            {
              tapObjs[i].SetActive(true);
              float x = GameEngine.Instance.environment.treePosition[i].position.x;
              Vector3 temp = tapObjs[i].transform.position;
              temp.x = x;
              tapObjs[i].transform.position = temp;
            }
            else
            {
              tapObjs[i].SetActive(false);
            }
          }
        }
        break;
    }
  }
}
