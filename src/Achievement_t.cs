/*
 * Holds one achievement's enum id, string key, display name and description, with an achieved flag
 * the constructor always sets to false.
 */
using UnityEngine;
using Steamworks;

public class Achievement_t
{
	public Achievement_t (AchievementID id, string achievementID, string name, string desc)
	{
		m_eId = id;
		m_strAchievementID = achievementID;
		m_strName = name;
		m_strDescription = desc;
		m_bAchieved = false;
	}

	public AchievementID m_eId;

	public string m_strAchievementID;
	public string m_strName;
	public string m_strDescription;
	public bool m_bAchieved;
}
