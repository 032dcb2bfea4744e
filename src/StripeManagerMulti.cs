/*
 * Drives a shared tug-of-war energy bar for a two-player match. serverEnergy is a 0..1 fraction
 * that is mapped by interpolation between the begin and end transforms, and both stripe transforms
 * are placed at that same point. Initialize stores the network client, sets the step per cut and
 * centres the bar through PreInitGUI. HandleTreeCut then moves the bar one step per cut, reports
 * near-end flags to the network client and, on the server side only, ends the match through
 * HandlePlayerDied once either end is reached. UpdateStripEnergy lets an incoming value overwrite
 * the energy.
 */
using UnityEngine;

public class StripeManagerMulti : MonoBehaviour {
  public Transform[] energyStripe;
  public Transform endTransformPosition;
  public Transform beginTransformPosition;
  public INetworkClient networkClient;
  
  /// <summary>
  /// The texts with points for both players.
  /// </summary>
  public SpriteText[] pointsLabels;

  protected float serverEnergy;
  public float GetServerEnergy { get { return serverEnergy; } }
  protected Vector3 startPosition;
  protected float startWidth;
  protected float initialStripeWidth;

  public float CurrentSpeed { get { return currentSpeed; } }

  protected float initialScale = 1.0f;
  
  /// <summary>
  /// Kolko posune pruh kazdy zasah
  /// </summary>
  protected float hitAdditionBase = 0.008f;
  /// <summary>
  /// Recomputed in Initialize as hitAdditionBase times half the begin-to-end x distance. With a
  /// distance of 10 it is 0.008 * 5 = 0.04, so about 13 cuts move the bar from the middle to one
  /// end.
  /// </summary>
  protected float hitAddition = 0.008f;
  protected float initialTime = 15.0f;


  protected float currentSpeed = 1.0f;

  /// <summary>
  /// Initializes the stripe manager.
  /// </summary>
  /// <param name="mode">Mode.</param>
  public virtual void Initialize(GameMode mode, INetworkClient netClient = null)
  {
    GameEngine.Instance.InitializeStripeManager(mode);
    networkClient = null;
    // A null netClient, or single-player mode, leaves networkClient null, and every network call
    // below is then skipped.
    if (mode != GameMode.SinglePlayer && netClient != null)
    {
      networkClient = netClient;
    }
    initialStripeWidth = (endTransformPosition.localPosition.x - beginTransformPosition.localPosition.x) / 2.0f;
    hitAddition = hitAdditionBase * initialStripeWidth;
    // 0.5 is the midpoint, which matches the centred position that PreInitGUI sets.
    serverEnergy = 0.5f;
    currentSpeed = 1.0f;
    PreInitGUI();
  }

  protected virtual void PreInitGUI()
  {
    startWidth = initialStripeWidth;
    currentSpeed = 1.0f;
    // Set the stripe position.
    energyStripe[0].localPosition = beginTransformPosition.localPosition + (0.5f * (endTransformPosition.localPosition - beginTransformPosition.localPosition));
    energyStripe[1].localPosition = energyStripe[0].localPosition;
    startPosition = energyStripe[0].localPosition;
    
    // UpdateScores reads one entry per points label, so this array must be at least as long as
    // pointsLabels.
    int[] p = { 0, 0 };
    UpdateScores(p);
  }

  public virtual void HandlePlayerDied(int playerId)
  {
    GameEngine.Instance.environment.HandleLumberjackDieByPoints(playerId);
    if(networkClient != null)
    {
      networkClient.LuberjackDied(playerId, TimbermanDeadType.ByPoints);
    }
  }


  public virtual void UpdateStripes(bool imServer)
  {
    // Vector3.Lerp clamps its fraction, so energy outside 0..1 pins the stripe at a marker.
    energyStripe[0].localPosition = Vector3.Lerp(beginTransformPosition.localPosition, endTransformPosition.localPosition, serverEnergy);
    energyStripe[1].localPosition = Vector3.Lerp(beginTransformPosition.localPosition, endTransformPosition.localPosition, serverEnergy);
  }

  public virtual void UpdateStripEnergy(float energy)
  {
    // Incoming energy is inverted, so a received 0.3 becomes 0.7 here.
    serverEnergy = 1.0f - energy;
    UpdateStripes(false);
  }

  public virtual void HandleTreeCut(PlayerId playerId, bool imServer)
  {
    // Player One pushes energy toward 1 (the end marker), and any other player pushes it toward 0.
    if (playerId == PlayerId.One)
    {
      serverEnergy += hitAddition;
    }
    else
    {
      serverEnergy -= hitAddition;
    }
    UpdateStripes(imServer);
    if (networkClient != null)
    {
      bool bP1Near = false;
      bool bP2Near = false;
      // The low flag trips at 2.25 steps or less, which is 0.09 with a step of 0.04, while the
      // high flag trips only at 1.0 or more.
      if (serverEnergy <= hitAddition * 2.0f + hitAddition * 0.25f)
      {
        bP1Near = true;
      }
      if (serverEnergy >= 1.00f)
      {
        bP2Near = true;
      }
      networkClient.UpdateStripe(bP1Near, bP2Near);
    }

    // Only the server decides deaths: energy at 1 or above reports player 1, and energy at 0 or
    // below reports player 0.
    if(imServer)
    {
      if (serverEnergy >= 1.0f)
      {
        HandlePlayerDied(1);
      }
      else if (serverEnergy <= 0.0f)
      {
        HandlePlayerDied(0);
      }
    }
  }

  public virtual void MakeNextLevel(float fact)
  {
    // Speed accumulates across levels and only goes back to 1 in Initialize or PreInitGUI.
    currentSpeed += fact;
  }

  public virtual void UpdateScores(int[] points)
  {
    for (int i = 0; i < pointsLabels.Length; i++)
    {
      pointsLabels[i].Text = points[i].ToString();
    }
  }
}
