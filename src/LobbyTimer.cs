/*
 * Counts elapsed seconds for one timed lobby phase while active. The owner must call Tick each
 * frame; once the elapsed time reaches timeOut, the callback fires with the timer's type, and the
 * timer then stops and resets.
 */
using UnityEngine;

public class LobbyTimer
{
    public LobbyTimerType type;

    public bool isActive;

    private float time;

	public int timeOut = 30;

    /// <summary>
    /// Assigning the event here replaces any earlier subscribers with onLobbyTimer.
    /// </summary>
    public LobbyTimer(LobbyTimerType type, int timeOut, OnLobbyTimer onLobbyTimer)
    {
        this.type = type;
		this.timeOut = timeOut;
        this.onLobbyTimer = onLobbyTimer;
    }

	public event OnLobbyTimer onLobbyTimer;

    public void Tick()
    {
        if (!isActive)
            return;
		
		time += Time.deltaTime;

		if (time >= timeOut)
        {
			if (onLobbyTimer != null)
				onLobbyTimer(type);

			Stop();
		}
    }

	/// <summary>
	/// Returns the seconds remaining: timeOut 30 after 12.5 s gives 17.5. A stopped timer reports
	/// the full timeOut.
	/// </summary>
	public float CurrentTime()
	{
		return timeOut - time;
	}

    public bool IsActive()
    {
        return isActive;
    }
	
	public void SetTimeOut(int value)
	{
		timeOut = value;
	}

    /// <summary>
    /// Calling Start on a running timer does nothing, so it never restarts the count.
    /// </summary>
    public void Start()
    {
        if (!isActive)
        {
            if (Platform.Current.AllowDebug)
                Debug.Log("Start Timer: " + type);

            time = Time.deltaTime;
            isActive = true;
        }
    }

    public void Stop()
    {
        if (isActive)
        {
            if (Platform.Current.AllowDebug)
                Debug.Log("Stop Timer: " + type);

            time = 0;
            isActive = false;
        }
    }
}
