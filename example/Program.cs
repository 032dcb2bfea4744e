using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;

/// <summary>
/// Does the engine's part: builds the scene, runs frames in real time and reads one command a line
/// between two frames (call, key, axis, wait, show, quit).
/// </summary>
public static class Program
{
	public static void Main(string[] args)
	{
		Start(args);
		var lines = new BlockingCollection<string>();
		new Thread(() =>
		{
			string line;
			while ((line = Console.ReadLine()) != null)
				lines.Add(line);
			lines.CompleteAdding();
		}) { IsBackground = true }.Start();

		var clock = System.Diagnostics.Stopwatch.StartNew();
		double last = 0, waitUntil = 0;
		for (;;)
		{
			while (clock.Elapsed.TotalSeconds >= waitUntil && lines.TryTake(out var line))
			{
				var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (words.Length > 1 && words[0] == "wait")
				{
					waitUntil = clock.Elapsed.TotalSeconds + double.Parse(words[1], CultureInfo.InvariantCulture);
					break;
				}
				if (words.Length > 0 && words[0] == "quit")
				{
					Engine.Quit();
					return;
				}
				Console.Write(Execute(line));
			}
			if (lines.IsCompleted && clock.Elapsed.TotalSeconds >= waitUntil)
			{
				Engine.Quit();
				return;
			}
			double now = clock.Elapsed.TotalSeconds;
			Engine.Frame((float)Math.Min(now - last, 0.1));
			last = now;
			Thread.Sleep(Math.Max(0, (int)((last + 1 / 60.0 - clock.Elapsed.TotalSeconds) * 1000)));
		}
	}

	/// <summary>
	/// --players 2|4|8 picks the edition before the scene is built; the other arguments stay in the
	/// command line the game reads.
	/// </summary>
	public static void Start(string[] args)
	{
		int players = Array.IndexOf(args, "--players") is int i && i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : 2;
		GameEngine.TimbermillMode = players == 8 ? TimbermillGameMode.EightPlayers : players == 4 ? TimbermillGameMode.FourPlayers : TimbermillGameMode.None;
		Scene.Build();
	}

	/// <summary>Runs one command other than wait and quit, and returns what it prints.</summary>
	public static string Execute(string line)
	{
		var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0)
			return "";
		try
		{
			switch (words[0])
			{
				case "call":
					return Call(words[1], words.Skip(2).ToArray());
				case "key":
					Engine.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), words[1]));
					return "";
				case "axis":
					Engine.SetAxis(words[1], float.Parse(words[2], CultureInfo.InvariantCulture));
					return "";
				case "show":
					return Show();
				default:
					return "[Host] unknown command: " + line + "\n";
			}
		}
		catch (Exception e) when (!(e is TargetInvocationException))
		{
			return "[Host] " + e.Message + "\n";
		}
	}

	/// <summary>What a UI button does: the public method on the first active component of that type.</summary>
	static string Call(string target, string[] args)
	{
		int dot = target.LastIndexOf('.');
		var type = typeof(GameEngine).Assembly.GetType(target.Substring(0, dot)) ?? throw new ArgumentException("unknown type " + target.Substring(0, dot));
		var component = typeof(UnityEngine.Object).GetMethod("FindObjectOfType").MakeGenericMethod(type).Invoke(null, null)
			?? throw new ArgumentException("no active " + type.Name);
		var method = type.GetMethods().FirstOrDefault(m => m.Name == target.Substring(dot + 1) && m.GetParameters().Length >= args.Length && m.GetParameters().Skip(args.Length).All(p => p.IsOptional))
			?? throw new ArgumentException("no method " + target);
		var parameters = method.GetParameters();
		var values = parameters.Select((p, i) => i >= args.Length ? p.DefaultValue
			: p.ParameterType.IsEnum ? Enum.Parse(p.ParameterType, args[i])
			: Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
		try
		{
			method.Invoke(component, values);
		}
		catch (TargetInvocationException e)
		{
			Debug.LogException(e.InnerException);
		}
		return "";
	}

	/// <summary>The panels brought in, then each visible text as name: text.</summary>
	static string Show()
	{
		var panels = new List<string>();
		var texts = new StringBuilder();
		foreach (var root in Engine.Roots())
			Walk(root, panels, texts);
		return "Panels: " + string.Join(", ", panels) + "\n" + texts;
	}

	static void Walk(GameObject go, List<string> panels, StringBuilder texts)
	{
		if (!go.activeInHierarchy)
			return;
		if (go.GetComponent<UIPanel>() != null && Enum.IsDefined(typeof(PanelId), go.name))
			panels.Add(go.name);
		var sprite = go.GetComponent<SpriteText>();
		var mesh = go.GetComponent<TextMesh>();
		var text = sprite != null ? sprite.Text : mesh != null ? mesh.text : null;
		var line = go.name + ": " + text?.Replace("\n", " ") + "\n";
		// An outline's eight copies show as one line.
		if (!string.IsNullOrWhiteSpace(text) && !texts.ToString().EndsWith(line))
			texts.Append(line);
		for (int i = 0; i < go.transform.childCount; i++)
			Walk(go.transform.GetChild(i).gameObject, panels, texts);
	}
}
