/*
 * Lazily loads the game skin from settings.txt in StreamingAssets, parsed as JSON, on the first
 * Skin read. A missing or unreadable file is logged, and the defaults with GameSkin.Normal are
 * used instead.
 */
using System;
using System.IO;
using UnityEngine;

public sealed class Settings
{
	public class SettingsData
	{
		public string description;
		public GameSkin skin;
	}

	static SettingsData data = null;
	public static GameSkin Skin
	{
		get
		{
			if (data==null)
			{
				ReadSettings();
			}
			return data.skin;
		}
	}
	static void ReadSettings()
	{
		try
		{
			var txt = File.ReadAllText(Path.Combine( Application.streamingAssetsPath, "settings.txt" ) );
			data = JsonUtility.FromJson<SettingsData>(txt);
		}
		catch(Exception e)
		{
			Debug.LogException(e);
		}
		if (data==null)
		{
			SetDefaults();
		}
	}
	static void SetDefaults()
	{
		data = new SettingsData();
		data.skin = GameSkin.Normal;
	}
}
