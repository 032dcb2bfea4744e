using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One player's tree. The trunk is grown from a seed, so every machine grows the same branches; a
/// chop takes the bottom piece away and the tree drops by one. A branch at the woodcutter's height on
/// his side kills him through his LumberCollider.
/// </summary>
public class TreeManager : MonoBehaviour
{
	public int visiblePieces = 10;
	public float pieceHeight = 1f;
	public float sideOffset = 1.5f;
	public Vector3 branchSize = new Vector3(1.5f, 0.5f, 1f);

	public Lumberjack lumberJack;
	public INetworkClient networkClient;
	public bool isLocalPlayer;

	private bool inputAllowed;
	private Environment environment;
	private int id;
	private int seed;
	private System.Random random;
	private List<GameObject> pieces = new List<GameObject>();
	private List<int> sides = new List<int>();
	private int lumberSide = -1;
	private int lastStick;
	private GameObject fallenBranch;
	private GameObject rip;

	private static readonly KeyCode[,] keys = { { KeyCode.LeftArrow, KeyCode.RightArrow }, { KeyCode.A, KeyCode.D }, { KeyCode.J, KeyCode.L }, { KeyCode.Keypad4, KeyCode.Keypad6 } };

	public bool InputAllowed
	{
		get { return inputAllowed; }
		set { inputAllowed = value; }
	}

	public void Initialize(Environment environment, int id, int seed)
	{
		this.environment = environment;
		this.id = id;
		this.seed = seed;
		clear();
	}

	/// <summary>
	/// Grows the trunk again from the seed. The two lowest pieces have no branch, and a piece above a
	/// branch has none, so there is always a way up.
	/// </summary>
	public void clear()
	{
		foreach (var piece in pieces)
		{
			piece.SetActive(false);
			Destroy(piece);
		}
		pieces.Clear();
		sides.Clear();
		random = new System.Random(seed);
		for (int i = 0; i < visiblePieces; i++)
		{
			AddPiece(i < 2 ? 0 : NextSide());
		}
		DestroyRip();
		lumberSide = -1;
		PlaceLumberjack(0);
	}

	private int NextSide()
	{
		int side = random.Next(3) - 1;
		return sides.Count > 0 && sides[sides.Count - 1] != 0 ? 0 : side;
	}

	private void AddPiece(int side)
	{
		var piece = new GameObject("Piece");
		piece.transform.SetParent(transform, false);
		piece.transform.localPosition = new Vector3(0, pieces.Count * pieceHeight, 0);
		if (side != 0)
		{
			var branch = new GameObject("Branch");
			branch.layer = LayerMask.NameToLayer("branch");
			branch.transform.SetParent(piece.transform, false);
			branch.transform.localPosition = new Vector3(side * sideOffset, 0, 0);
			var collider = branch.AddComponent<Collider>();
			collider.isTrigger = true;
			collider.size = branchSize;
		}
		pieces.Add(piece);
		sides.Add(side);
	}

	/// <summary>
	/// Moves the woodcutter to a side and chops, unless the bottom piece has a branch on that side:
	/// then he walks into it. Every chop is a point for this player.
	/// </summary>
	public void handleTreeHited(bool left, int strength)
	{
		if (lumberJack == null || !lumberJack.isAlive())
		{
			return;
		}
		fallenBranch = null;
		lumberSide = left ? -1 : 1;
		PlaceLumberjack(lumberJack.transform.localPosition.z);
		bool chopped = sides[0] != lumberSide;
		if (chopped)
		{
			pieces[0].SetActive(false);
			Destroy(pieces[0]);
			pieces.RemoveAt(0);
			sides.RemoveAt(0);
			for (int i = 0; i < pieces.Count; i++)
			{
				pieces[i].transform.localPosition = new Vector3(0, i * pieceHeight, 0);
			}
			AddPiece(NextSide());
			if (sides[0] != 0)
			{
				fallenBranch = pieces[0].transform.GetChild(0).gameObject;
			}
			GameEngine.Instance.AddPoint(id);
		}
		if (networkClient != null)
		{
			networkClient.TreeHitted(id, left, strength);
			if (chopped)
			{
				networkClient.TreeCutted(id);
			}
		}
	}

	public bool IsFallenBranch(GameObject branch)
	{
		return branch != null && branch == fallenBranch;
	}

	public void HandleInput()
	{
		if (!CanPlay())
		{
			return;
		}
		if (Input.GetKeyDown(keys[id % 4, 0]))
		{
			handleTreeHited(true, 1);
		}
		else if (Input.GetKeyDown(keys[id % 4, 1]))
		{
			handleTreeHited(false, 1);
		}
	}

	/// <summary>
	/// The stick on axis Horizontal1 to Horizontal4 chops once each time it is pushed past half way.
	/// </summary>
	public void CheckSticks()
	{
		float value = Input.GetAxisRaw("Horizontal" + (id % 4 + 1));
		int stick = value < -0.5f ? -1 : value > 0.5f ? 1 : 0;
		if (stick != 0 && stick != lastStick && CanPlay())
		{
			handleTreeHited(stick < 0, 1);
		}
		lastStick = stick;
	}

	private bool CanPlay()
	{
		return inputAllowed && !TeamUtility.IO.InputAdapter.isOverlay && GameEngine.Instance.state != GameEngine.State.Pause;
	}

	/// <summary>
	/// Replays a remote player's chops from the message.
	/// </summary>
	public void updateLumberJack(PlayerUpdateMessage msg)
	{
		Replay(msg.direction, msg.strength);
	}

	public void updateLumberJackDied(PlayerDiedMessage msg)
	{
		Replay(msg.direction, msg.strength);
	}

	private void Replay(byte[] direction, byte[] strength)
	{
		for (int i = 0; i < direction.Length; i++)
		{
			handleTreeHited(direction[i] == 1, i < strength.Length ? strength[i] : 1);
		}
	}

	public void OnLumberjackDied(TimbermanDeadType deadType)
	{
		inputAllowed = false;
		DestroyRip();
		rip = (GameObject)Instantiate(environment.ripPrefab);
		rip.transform.SetParent(transform, false);
		rip.transform.localPosition = lumberJack.transform.localPosition;
		lumberJack.gameObject.SetActive(false);
		if (GameEngine.Instance.mode != GameMode.NetworkMultiplayer)
		{
			GameEngine.Instance.HandleLumberjackDied(id);
		}
		else if (isLocalPlayer && networkClient != null && deadType != TimbermanDeadType.ByPoints)
		{
			// A death by points is reported by the stripe, or arrived from the lobby owner.
			networkClient.LuberjackDied(id, deadType);
		}
	}

	public bool IsLumberjackRip()
	{
		return rip != null;
	}

	public void killLumberjackByPoints(TimbermanDeadType deadType)
	{
		if (lumberJack != null)
		{
			lumberJack.handleDie(deadType);
		}
	}

	public void setLumberJack(Lumberjack lumberjack, bool colliderActive)
	{
		SetLumberjack(lumberjack, colliderActive, 0);
	}

	public void setLumberJackInFront(Lumberjack lumberjack, bool colliderActive)
	{
		SetLumberjack(lumberjack, colliderActive, -1);
	}

	private void SetLumberjack(Lumberjack lumberjack, bool colliderActive, float z)
	{
		if (lumberJack != lumberjack)
		{
			DestroyLumberJack();
		}
		DestroyRip();
		lumberJack = lumberjack;
		lumberJack.tree = this;
		lumberJack.transform.SetParent(transform, false);
		lumberJack.setColliderActive(colliderActive);
		PlaceLumberjack(z);
	}

	private void PlaceLumberjack(float z)
	{
		if (lumberJack != null)
		{
			lumberJack.transform.localPosition = new Vector3(lumberSide * sideOffset, 0, z);
		}
	}

	/// <summary>
	/// Marks the woodcutter as playing: his tree takes input.
	/// </summary>
	public void setTimberPlaying()
	{
		inputAllowed = true;
	}

	public void setTimberTexture(Texture texture)
	{
		if (lumberJack != null)
		{
			lumberJack.bodyRenderer.material.mainTexture = texture;
		}
	}

	public void hideCurrentTimber()
	{
		if (lumberJack != null)
		{
			lumberJack.gameObject.SetActive(false);
		}
		DestroyRip();
	}

	public void DestroyLumberJack()
	{
		if (lumberJack != null)
		{
			Destroy(lumberJack.gameObject);
			lumberJack = null;
		}
		DestroyRip();
	}

	private void DestroyRip()
	{
		if (rip != null)
		{
			Destroy(rip);
			rip = null;
		}
	}

	public void SelfDestroy()
	{
		DestroyLumberJack();
		Destroy(gameObject);
	}
}
