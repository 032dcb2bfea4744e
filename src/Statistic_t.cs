/*
 * Wraps one Steam statistic, keyed by statName, and caches its last value in the field that
 * matches its StatType. SetStat writes per-user Int or Float stats through SteamUserStats and
 * refuses global types. GetStat reads per-user stats into intValue or floatValue, and global stats
 * through GetGlobalStat into longValue or doubleValue. A failed read resets the cached value to
 * zero, and logging happens only when the platform allows debug.
 */
using UnityEngine;
using Steamworks;

public class Statistic_t
{
	public StatisticID id;
	public StatType statType;
	public string statName;

	public float floatValue;
	public double doubleValue;
	
	public int intValue;
	public long longValue;

	/// <summary>
	/// Uses the enum member's name as the Steam stat name, so an id named X reads and writes the
	/// stat "X".
	/// </summary>
	public Statistic_t(StatType statType, StatisticID statID )
		: this(statType, statID, statID.ToString())
	{
	}

	public Statistic_t(StatType statType, StatisticID statID, string name )
	{
		this.id = statID;
		this.statName = name;
		this.statType = statType;

		this.floatValue = 0;
		this.doubleValue = 0.0;
	
		this.intValue = 0;
		this.longValue = 0;
	}

	public enum StatType
	{
		Int,
		Float,
		GlobalInt,
		GlobalFloat
	};

    public bool SetStat(int value)
    {
		switch( statType )
		{
		case StatType.Int:
			intValue = value;
			return SteamUserStats.SetStat(statName, intValue);	
			
		case StatType.Float:
			// An int passed to a Float stat is converted to float before being sent.
			floatValue = value;
			return SteamUserStats.SetStat(statName, floatValue);
			
		// Global types are read-only here: nothing is sent and false is returned.
		default:
			Debug.LogWarning("Trying to set global statistic " + id);
			return false;
		}
    }

    public bool SetStat(float value)
    {
		switch( statType )
		{
		case StatType.Int:
			// Rounds to the nearest int with halves going to the even value, so 2.5 becomes 2 and
			// 3.5 becomes 4.
			intValue = Mathf.RoundToInt( value );
			return SteamUserStats.SetStat(statName, intValue);	
			
		case StatType.Float:
			floatValue = value;
			return SteamUserStats.SetStat(statName, floatValue);
			
		default:
			Debug.LogWarning("Trying to set global statistic " + id);
			return false;
		}
    }

    public bool GetStat()
    {
		bool result = false;

		switch( statType )
		{
		case StatType.Int:
			result = SteamUserStats.GetStat(statName, out intValue);
			
			// On failure the cached value is forced to zero, so a failed read is seen as zero.
			if( result == false ) {
			    intValue = 0;
			    if( Platform.Current.AllowDebug ){
					Debug.Log( string.Format("Stat receive failed: {0}", id ));
				}
	        } else {
			    if( Platform.Current.AllowDebug ){
					Debug.Log( string.Format("Stat received: {0}, value {1}", id, intValue ));
				}
	        }
			return result;
			
		case StatType.Float:
			result = SteamUserStats.GetStat(statName, out floatValue);
			if( result == false ) {
			    floatValue = 0;
			    if( Platform.Current.AllowDebug ){
					Debug.Log( string.Format("Stat receive failed: {0}", id ));
				}
	        } else {
			    if( Platform.Current.AllowDebug ){
					Debug.Log( string.Format("Stat received: {0}, value {1}", id, floatValue ));
				}
	        }
			return result;
			
		case StatType.GlobalInt:
			// Global integer stats come back as 64-bit values, so they land in longValue, not
			// intValue.
			result =  SteamUserStats.GetGlobalStat(statName, out longValue);
			if( result == false ) {
			    longValue = 0;
			    if( Platform.Current.AllowDebug ){
					Debug.Log( string.Format("Global stat receive failed: {0}", id ));
				}
	        } else {
			    if( Platform.Current.AllowDebug ){
					Debug.Log( string.Format("Global stat received: {0}, value {1}", id, longValue ));
				}
	        }
			return result;
			
		case StatType.GlobalFloat:
			result = SteamUserStats.GetGlobalStat(statName, out doubleValue);
			if( result == false ) {
			    doubleValue = 0;
			    if( Platform.Current.AllowDebug ){
					Debug.Log( string.Format("Global stat receive failed: {0}", id ));
				}
	        } else {
			    if( Platform.Current.AllowDebug ){
					Debug.Log( string.Format("Global stat received: {0}, value {1}", id, doubleValue ));
				}
	        }
			return result;

		// Any StatType value outside the four cases returns false without reading anything.
		default:
			return result;
		}
    }
};
