/// <summary>
/// Receives what happens on the trees during an online round: chops, cuts, the stripe and deaths.
/// </summary>
public interface INetworkClient
{
	void TreeHitted(int playerId, bool left, int strength);
	void TreeCutted(int playerId);
	void UpdateStripe(bool isMin, bool isMax);
	void LuberjackDied(int playerId, TimbermanDeadType deadType);
}
