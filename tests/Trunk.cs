using System.Collections.Generic;

/// <summary>Reads a tree's trunk from its piece objects, for trees of this or another instance.</summary>
static class Trunk
{
	/// <summary>The branch side of each piece from the bottom: -1 left, 0 none, 1 right.</summary>
	public static int[] Sides(dynamic tree)
	{
		var pieces = new SortedList<float, int>();
		for (int i = 0; i < tree.transform.childCount; i++)
		{
			dynamic piece = tree.transform.GetChild(i);
			if (piece.name == "Piece" && piece.gameObject.activeSelf)
				pieces.Add((float)piece.localPosition.y, piece.childCount == 0 ? 0 : piece.GetChild(0).localPosition.x < 0 ? -1 : 1);
		}
		return new List<int>(pieces.Values).ToArray();
	}

	/// <summary>The side with no branch at the woodcutter's height, nor one to fall on him after the chop.</summary>
	public static bool SafeSide(dynamic tree)
	{
		int[] sides = Sides(tree);
		return sides[0] == 1 || sides[1] == 1;
	}

	/// <summary>The side a branch will fall on after the chop, if one will; else the safe side.</summary>
	public static bool DeadlySide(dynamic tree)
	{
		int[] sides = Sides(tree);
		return sides[1] != 0 ? sides[1] < 0 : SafeSide(tree);
	}
}
