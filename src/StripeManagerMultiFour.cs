/*
 * Four-player variant in which each stripe shows how far a player trails the leading score, not a
 * shared energy. UpdateStripes places stripe i at the end marker when the player is level with the
 * leader and at the begin marker when the player is 22 or more points behind or dead. On the
 * server, HandleTreeCut kills any living player who falls 22 points behind. Remote energy updates
 * are ignored, and score changes and deaths both redraw every stripe.
 */
using UnityEngine;

/// <summary>
/// Stripe manager for four players.
/// </summary>
public class StripeManagerMultiFour : StripeManagerMulti
{
  private bool[] isDead = new bool[8];
    
  public override void Initialize(GameMode mode, INetworkClient netClient = null)
  {
    GameEngine.Instance.InitializeStripeManager(mode);
    networkClient = null;
    if (mode != GameMode.SinglePlayer && netClient != null)
    {
      networkClient = netClient;
    }
    initialStripeWidth = (endTransformPosition.localPosition.x - beginTransformPosition.localPosition.x) / 2.0f;
    hitAddition = hitAdditionBase * initialStripeWidth;
    serverEnergy = 0.5f;
    currentSpeed = 1.0f;
    PreInitGUI();
  }

  protected override void PreInitGUI()
  {
    startWidth = initialStripeWidth;
    currentSpeed = 1.0f;
    // Set the stripe position.
    energyStripe[0].localPosition = beginTransformPosition.localPosition + (0.5f * (endTransformPosition.localPosition - beginTransformPosition.localPosition));
    energyStripe[1].localPosition = energyStripe[0].localPosition;
    startPosition = energyStripe[0].localPosition;
    
    // Eight zeroes let UpdateScores fill up to eight labels.
    int[] p = { 0, 0, 0, 0, 0, 0, 0, 0 };
    UpdateScores(p);
  }

  public override void HandlePlayerDied(int playerId)
  {
    base.HandlePlayerDied(playerId);
    // All stripes are redrawn after the base reports the death.
    UpdateStripes(false);
  }

  public override void UpdateStripes(bool imServer)
  {
    int bestScore = GameEngine.Instance.GetPlayersBestScore(true);
    // Each stripe index is passed to the engine as a player index.
    for (int i = 0; i < energyStripe.Length; i++)
    {
      int points = GameEngine.Instance.GetPlayerPoints(i);
      // InverseLerp clamps its result. With the leader on 30 and this player on 19, the deficit of
      // 11 gives 0.5, which puts the stripe halfway. A deficit of 22 or more gives 1.
      float f = Mathf.InverseLerp(0.0f, 22.0f, bestScore - points);
      if(GameEngine.Instance.IsPlayerDead(i))
      {
        f = 1.0f;
      }
      // The end and begin markers are swapped relative to the base class, so a fraction of 0 sits
      // at the end marker.
      energyStripe[i].localPosition = Vector3.Lerp(endTransformPosition.localPosition, beginTransformPosition.localPosition, f);
    }
  }

  public override void UpdateStripEnergy(float energy)
  {
  }

  public override void HandleTreeCut(PlayerId playerId, bool imServer)
  {
    if (imServer)
    {
      int bestScore = GameEngine.Instance.GetPlayersBestScore(true);
      // This is the same 22 used in UpdateStripes, so a player dies exactly when the stripe
      // reaches begin. For example, best 40 and points 18 gives a deficit of 22, which kills the
      // player.
      int range = 22;
      for (int i = 0; i < energyStripe.Length; i++)
      {
        // Skipping players who are already dead stops a death from being reported twice.
        if(GameEngine.Instance.IsPlayerDead(i))
        {
          continue;
        }
        int points = GameEngine.Instance.GetPlayerPoints(i);
        if(bestScore - range >= points)
        {
          HandlePlayerDied(i);
        }
      }
    }
  }

  public override void MakeNextLevel(float fact)
  {
    base.MakeNextLevel(fact);
  }

  public override void UpdateScores(int[] points)
  {
    base.UpdateScores(points);
    // Stripe positions depend on points, so they are redrawn after every score change.
    UpdateStripes(false);
  }
}
