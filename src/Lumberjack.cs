using UnityEngine;

/// <summary>
/// The woodcutter standing at the foot of a tree. He dies once; his tree is told.
/// </summary>
public class Lumberjack : MonoBehaviour
{
	public UnlockType unlockType;
	/// <summary>How much of the unlock condition is needed, for the conditions that count.</summary>
	public int unlockValue;
	public Collider bodyCollider;
	public Renderer bodyRenderer;
	public TreeManager tree;

	private bool alive = true;

	public bool isAlive()
	{
		return alive;
	}

	public void setColliderActive(bool state)
	{
		bodyCollider.enabled = state;
	}

	public void handleDie(TimbermanDeadType deadType)
	{
		if (!alive)
		{
			return;
		}
		alive = false;
		if (tree != null)
		{
			tree.OnLumberjackDied(deadType);
		}
	}

	/// <summary>
	/// A branch that came down on him with the last chop kills him as a falling branch.
	/// </summary>
	public void handleDie(GameObject branch, TimbermanDeadType deadType)
	{
		if (tree != null && tree.IsFallenBranch(branch))
		{
			deadType = TimbermanDeadType.ByFallingBranch;
		}
		handleDie(deadType);
	}
}
