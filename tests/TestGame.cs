using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the game as the example does, with this test's own shared Steam folder, and runs its frames.
/// </summary>
static class TestGame
{
	public const float FrameTime = 1 / 60f;

	public static string NewSteamFolder(ulong user = 1, string name = "Ann")
	{
		var dir = Path.Combine(Path.GetTempPath(), "steam-test-" + Guid.NewGuid().ToString("N"));
		System.Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", dir);
		SignIn(user, name);
		return dir;
	}

	public static void SignIn(ulong user, string name)
	{
		System.Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", user.ToString());
		System.Environment.SetEnvironmentVariable("STEAM_STANDIN_NAME", name);
	}

	/// <summary>A fresh engine, then the example's start.</summary>
	public static void Start(params string[] args)
	{
		Engine.Reset();
		Program.Start(args);
	}

	public static void Run(float seconds)
	{
		for (float t = 0; t < seconds; t += FrameTime)
			Engine.Frame(FrameTime);
	}

	public static void Call(string target) { Program.Execute("call " + target); }
	public static string Show() { return Program.Execute("show"); }

	/// <summary>Runs the built example as its own process, fed with the given commands.</summary>
	public static string RunExample(string args, string input)
	{
		var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll") + " " + args)
		{
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			UseShellExecute = false
		};
		using (var process = Process.Start(start))
		{
			process.StandardInput.Write(input);
			process.StandardInput.Close();
			var output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return output;
		}
	}
}
