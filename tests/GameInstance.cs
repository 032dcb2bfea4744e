using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

/// <summary>
/// One more running copy of the game, as a second process would be: the example's assemblies loaded
/// again in their own load context, so the engine, the game and the Steam stand-in have their own
/// static state and meet the others only through the shared Steam folder.
/// </summary>
sealed class GameInstance
{
	sealed class Context : AssemblyLoadContext
	{
		protected override Assembly Load(AssemblyName name)
		{
			var path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
			return (name.Name == "Stubs" || name.Name == "Game" || name.Name == "Example") && File.Exists(path) ? LoadFromAssemblyPath(path) : null;
		}
	}

	readonly MethodInfo frame, execute, find;
	readonly Assembly game;

	public GameInstance(ulong user, string name, params string[] args)
	{
		var context = new Context();
		var example = context.LoadFromAssemblyName(new AssemblyName("Example"));
		game = context.LoadFromAssemblyName(new AssemblyName("Game"));
		var stubs = context.LoadFromAssemblyName(new AssemblyName("Stubs"));
		frame = stubs.GetType("UnityEngine.Engine").GetMethod("Frame");
		find = stubs.GetType("UnityEngine.Object").GetMethod("FindObjectOfType");
		execute = example.GetType("Program").GetMethod("Execute");
		TestGame.SignIn(user, name);
		example.GetType("Program").GetMethod("Start").Invoke(null, new object[] { args });
	}

	public void Frame() { frame.Invoke(null, new object[] { TestGame.FrameTime }); }
	public string Execute(string line) { return (string)execute.Invoke(null, new object[] { line }); }
	public string Show() { return Execute("show"); }

	/// <summary>The first active component of the game's type with that name.</summary>
	public dynamic Find(string typeName) { return find.MakeGenericMethod(game.GetType(typeName)).Invoke(null, null); }

	/// <summary>Runs frames of every instance in turn.</summary>
	public static void Run(float seconds, params GameInstance[] games)
	{
		for (float t = 0; t < seconds; t += TestGame.FrameTime)
			foreach (var g in games)
				g.Frame();
	}
}
