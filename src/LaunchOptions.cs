/*
 * Reads the process command line into boolean flags once, on the first access to Instance, and
 * each flag is set when its switch appears anywhere among the arguments.
 */
using System;

/// <summary>
/// The switches given on the command line: -developer, -logMePlenty, -startover, -touchInput and
/// -touchDebugger.
/// </summary>
public class LaunchOptions
{
	private static LaunchOptions instance;

	public bool developer;
	public bool logMePlenty;
	public bool startover;
	public bool touchInput;
	public bool touchDebugger;

	public static LaunchOptions Instance
	{
		get
		{
			if (instance == null)
			{
				instance = new LaunchOptions(System.Environment.GetCommandLineArgs());
			}
			return instance;
		}
	}

	public LaunchOptions(string[] args)
	{
		// Matching is exact and case-sensitive, so "-Developer" or "-developer=1" leaves the flag
		// false.
		developer = Array.IndexOf(args, "-developer") >= 0;
		logMePlenty = Array.IndexOf(args, "-logMePlenty") >= 0;
		startover = Array.IndexOf(args, "-startover") >= 0;
		touchInput = Array.IndexOf(args, "-touchInput") >= 0;
		touchDebugger = Array.IndexOf(args, "-touchDebugger") >= 0;
	}
}
