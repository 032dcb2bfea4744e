/*
 * Checks that a LobbyTimer with a 2-second timeout counts frame time only from Start.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class MessageAndTimerTests
{
	[Fact]
	public void LobbyTimerFiresOnceAfterItsTimeout()
	{
		Engine.Reset();
		var fired = new List<LobbyTimerType>();
		var timer = new LobbyTimer(LobbyTimerType.Kick, 2, t => fired.Add(t));
		Engine.Frame(0.25f);
		timer.Start();
		for (int i = 0; i < 6; i++)
		{
			Engine.Frame(0.25f);
			timer.Tick();
		}
		// At 1.5 s after Start it has not fired. Ten more 0.25 s frames reach 4 s, and the
		// callback has fired exactly once.
		Assert.Empty(fired);
		for (int i = 0; i < 10; i++)
		{
			Engine.Frame(0.25f);
			timer.Tick();
		}
		Assert.Equal(new[] { LobbyTimerType.Kick }, fired);
		Assert.False(timer.IsActive());
	}
}
