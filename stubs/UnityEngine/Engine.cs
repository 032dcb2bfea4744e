// Stand-in for the engine's player loop (UnityEngine): the one static entry for the host and the tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public static class Engine
	{
		internal class Invocation
		{
			public MonoBehaviour owner;
			public string method;
			public double time;
		}

		internal static List<GameObject> roots = new List<GameObject>();
		internal static List<Behaviour> behaviours = new List<Behaviour>();
		internal static List<Coroutine> coroutines = new List<Coroutine>();
		internal static List<Invocation> invokes = new List<Invocation>();
		internal static List<Object> pendingDestroy = new List<Object>();
		internal static HashSet<long> overlaps = new HashSet<long>();
		internal static event Action<float> frameAdvanced;
		static bool inFrame, inEndOfFrame;
		static Dictionary<FieldInfo, object> initialStatics;
		static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

		/// <summary>Runs one frame: Start, triggers, Update, coroutines, Invoke, LateUpdate, end of frame, destruction.</summary>
		public static void Frame(float seconds)
		{
			inFrame = true;
			Time.Advance(seconds);
			foreach (var b in Live())
				if (b is MonoBehaviour mb && !mb.started)
				{
					mb.started = true;
					var result = Call(mb, "Start");
					if (result is IEnumerator routine)
						StartCoroutine(mb, routine, null);
				}
			// Physics advances exactly once per frame here, whatever the frame's length; Unity
			// steps physics on a fixed timestep, so one frame may get no step or several.
			Physics.Step();
			Send("Update");
			if (frameAdvanced != null)
				frameAdvanced(Time.unscaledDeltaTime);
			foreach (var c in coroutines.ToArray())
				if (!c.done && c.endFrame < 0 && (c.waitFor != null ? c.waitFor.done : c.readyTime >= 0 ? Time.time >= c.readyTime : c.readyFrame <= Time.frameCount))
					Step(c);
			foreach (var i in invokes.ToArray())
				if (i.time <= Time.time)
				{
					invokes.Remove(i);
					if (i.owner)
						Call(i.owner, i.method);
				}
			Send("LateUpdate");
			inEndOfFrame = true;
			foreach (var c in coroutines.ToArray())
				if (!c.done && c.endFrame >= 0 && c.endFrame <= Time.frameCount)
					Step(c);
			inEndOfFrame = false;
			foreach (var o in pendingDestroy.ToArray())
				DestroyNow(o);
			pendingDestroy.Clear();
			Input.EndFrame();
			inFrame = false;
		}

		/// <summary>Sends OnApplicationQuit, then tears the scene down as the engine does on exit.</summary>
		public static void Quit()
		{
			Send("OnApplicationQuit");
			foreach (var go in roots.ToArray())
				DestroyNow(go);
		}

		/// <summary>
		/// Destroys every object and zeroes time. Like the engine entering play mode, it also puts the
		/// game's static fields back to the values they had before the first run.
		/// </summary>
		public static void Reset()
		{
			foreach (var go in roots.ToArray())
				go.destroyed = true;
			roots = new List<GameObject>();
			behaviours = new List<Behaviour>();
			coroutines = new List<Coroutine>();
			invokes = new List<Invocation>();
			pendingDestroy = new List<Object>();
			overlaps = new HashSet<long>();
			frameAdvanced = null;
			Time.Reset();
			Input.EndFrame();
			Physics.gravity = new Vector3(0, -9.81f, 0);
			Screen.Reset();
			Steamworks.SteamAPI.Reset();
			UIManager.instance.blockInputHard = false;
			TeamUtility.IO.InputAdapter.isOverlay = false;
			RestoreStatics();
		}

		public static GameObject[] Roots() { return roots.Where(go => !go.destroyed).ToArray(); }
		public static void PressKey(KeyCode key) { Input.keys.Add(key); }
		public static void SetAxis(string name, float value) { Input.axes[name] = value; }

		/// <summary>
		/// The first call records the static fields of the assemblies that use the engine (loading them
		/// first, so none has run yet); later calls put those values back.
		/// </summary>
		static void RestoreStatics()
		{
			if (initialStatics == null)
			{
				initialStatics = new Dictionary<FieldInfo, object>();
				foreach (var f in GameAssemblies().SelectMany(a => a.GetTypes()).Where(t => !t.ContainsGenericParameters)
					.SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					.Where(f => !f.IsLiteral && !f.IsInitOnly))
					initialStatics[f] = f.GetValue(null);
			}
			else
			{
				foreach (var pair in initialStatics)
					pair.Key.SetValue(null, pair.Value);
			}
		}

		static List<Assembly> GameAssemblies()
		{
			var stubs = typeof(Engine).Assembly;
			var context = System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(stubs);
			Func<Assembly, bool> usesEngine = a => a != stubs && a.GetReferencedAssemblies().Any(n => n.Name == stubs.GetName().Name);
			var found = context.Assemblies.Where(usesEngine).ToList();
			for (int i = 0; i < found.Count; i++)
				foreach (var name in found[i].GetReferencedAssemblies())
				{
					var referenced = context.LoadFromAssemblyName(name);
					if (usesEngine(referenced) && !found.Contains(referenced))
						found.Add(referenced);
				}
			return found;
		}

		internal static IEnumerable<Behaviour> Live()
		{
			return behaviours.ToArray().Where(b => !b.destroyed && b.awoken && b.enabled && b.gameObject.activeInHierarchy);
		}

		internal static void Send(string message, params object[] args)
		{
			foreach (var b in Live())
				if (b is MonoBehaviour mb && (mb.started || message != "Update" && message != "LateUpdate"))
					Call(mb, message, args);
		}

		internal static object Call(MonoBehaviour target, string name, params object[] args)
		{
			var key = (target.GetType(), name);
			if (!methods.TryGetValue(key, out var method))
			{
				for (var t = target.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
					method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
						.FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
				methods[key] = method;
			}
			if (method == null)
				return null;
			try
			{
				return method.Invoke(target, args);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException);
				return null;
			}
		}

		internal static void ComponentAdded(Component c)
		{
			if (c is Behaviour b)
			{
				behaviours.Add(b);
				if (c.gameObject.hierarchyActive)
					Wake(b);
			}
		}

		static void Wake(Behaviour b)
		{
			if (!b.awoken)
			{
				b.awoken = true;
				b.Awoken();
				if (b is MonoBehaviour mb)
					Call(mb, "Awake");
			}
			if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy)
				SendEnable(b, true);
		}

		internal static void SendEnable(Behaviour b, bool on)
		{
			if (b.enableSent == on)
				return;
			b.enableSent = on;
			if (b is MonoBehaviour mb)
				Call(mb, on ? "OnEnable" : "OnDisable");
		}

		/// <summary>Sends Awake/OnEnable or OnDisable through a subtree whose active state changed.</summary>
		internal static void RefreshActive(GameObject go)
		{
			bool now = go.activeInHierarchy;
			if (now != go.hierarchyActive)
			{
				go.hierarchyActive = now;
				foreach (var c in go.components.ToArray())
				{
					if (!(c is Behaviour b) || c.destroyed)
						continue;
					if (now)
						Wake(b);
					else
					{
						if (b.awoken)
							SendEnable(b, false);
						if (b is MonoBehaviour mb)
							StopCoroutines(mb, x => true);
					}
				}
			}
			foreach (var child in go.transform.children.ToArray())
				RefreshActive(child.gameObject);
		}

		internal static T Find<T>() where T : Object
		{
			foreach (var go in roots.ToArray())
			{
				var found = FindActive<T>(go);
				if (found != null)
					return found;
			}
			return null;
		}

		static T FindActive<T>(GameObject go) where T : Object
		{
			if (!go.activeInHierarchy)
				return null;
			var own = go.GetComponent<T>();
			if (own != null)
				return own;
			foreach (var child in go.transform.children)
			{
				var found = FindActive<T>(child.gameObject);
				if (found != null)
					return found;
			}
			return null;
		}

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string method)
		{
			if (routine == null)
				return null;
			if (!owner.gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
				return null;
			}
			var c = new Coroutine { owner = owner, root = routine, method = method };
			c.stack.Push(routine);
			coroutines.Add(c);
			Step(c);
			return c;
		}

		internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> which)
		{
			foreach (var c in coroutines.ToArray())
				if (c.owner == (object)owner && which(c))
				{
					c.done = true;
					coroutines.Remove(c);
				}
		}

		static void Step(Coroutine c)
		{
			c.readyTime = -1;
			c.endFrame = -1;
			c.waitFor = null;
			while (!c.done)
			{
				var top = c.stack.Peek();
				bool moved;
				try
				{
					moved = top.MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					moved = false;
					c.stack.Clear();
					c.stack.Push(top);
				}
				if (c.done)
					return;
				if (!moved)
				{
					c.stack.Pop();
					if (c.stack.Count == 0)
					{
						c.done = true;
						coroutines.Remove(c);
					}
					continue;
				}
				var y = top.Current;
				if (y is IEnumerator nested)
				{
					c.stack.Push(nested);
					continue;
				}
				if (y is WaitForSeconds wait)
					c.readyTime = Time.time + wait.seconds;
				else if (y is WaitForEndOfFrame)
					c.endFrame = inFrame && !inEndOfFrame ? Time.frameCount : Time.frameCount + 1;
				else if (y is Coroutine other && !other.done)
					c.waitFor = other;
				else
					c.readyFrame = Time.frameCount + 1;
				return;
			}
		}

		internal static void Destroy(Object obj, bool immediate)
		{
			if (!obj)
				return;
			if (immediate)
				DestroyNow(obj);
			else if (!pendingDestroy.Contains(obj))
				pendingDestroy.Add(obj);
		}

		static void DestroyNow(Object obj)
		{
			if (!obj)
				return;
			if (obj is GameObject go)
			{
				go.selfActive = false;
				RefreshActive(go);
				foreach (var child in go.transform.children.ToArray())
					DestroyNow(child.gameObject);
				foreach (var c in go.components.ToArray())
					DestroyComponent(c);
				go.transform.parent = null;
				roots.Remove(go);
			}
			else if (obj is Component component)
			{
				DestroyComponent(component);
				component.gameObject.components.Remove(component);
			}
			obj.destroyed = true;
		}

		static void DestroyComponent(Component c)
		{
			if (c is Behaviour b)
			{
				if (b.awoken)
				{
					SendEnable(b, false);
					if (b is MonoBehaviour mb)
					{
						StopCoroutines(mb, x => true);
						Call(mb, "OnDestroy");
					}
				}
				behaviours.Remove(b);
			}
			c.destroyed = true;
		}

		/// <summary>
		/// Copies a game object with its children and components, member by member; references to
		/// objects inside the copied tree point at their copies. The copy is placed at the root.
		/// </summary>
		internal static Object Clone(Object original, Vector3? position)
		{
			var map = new Dictionary<Object, Object>();
			var sourceGo = original is Component comp ? comp.gameObject : (GameObject)original;
			var copy = CloneTree(sourceGo, map);
			copy.name = sourceGo.name + "(Clone)";
			foreach (var pair in map.ToArray())
				if (pair.Key is Component src && !(src is Transform))
					CopyFields(src, (Component)pair.Value, map);
			if (position.HasValue)
				copy.transform.localPosition = position.Value;
			copy.selfActive = sourceGo.selfActive;
			copy.hierarchyActive = false;
			RefreshActive(copy);
			return map[original];
		}

		static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
		{
			var go = new GameObject(source.name) { layer = source.layer };
			go.selfActive = false;
			go.hierarchyActive = false;
			map[source] = go;
			map[source.transform] = go.transform;
			// Of each transform only local position and scale are carried over, whereas Unity's
			// Instantiate copies the whole transform, rotation included.
			go.transform.localPosition = source.transform.localPosition;
			go.transform.localScale = source.transform.localScale;
			foreach (var c in source.components)
			{
				if (c is Transform || c.destroyed)
					continue;
				var clone = (Component)Activator.CreateInstance(c.GetType(), true);
				clone.Attach(go);
				go.components.Add(clone);
				if (clone is Behaviour b)
				{
					b.enabled = ((Behaviour)c).enabled;
					behaviours.Add(b);
				}
				map[c] = clone;
			}
			foreach (var child in source.transform.children)
			{
				var childCopy = CloneTree(child.gameObject, map);
				childCopy.selfActive = child.gameObject.selfActive;
				childCopy.transform.SetParent(go.transform, false);
			}
			return go;
		}

		static void CopyFields(Component source, Component target, Dictionary<Object, Object> map)
		{
			// Every writable instance field is copied, private and non-serialized ones included,
			// unlike Unity's Instantiate, which copies only serialized fields; readonly fields
			// keep what the constructor set.
			for (var t = source.GetType(); t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (!f.IsInitOnly)
						f.SetValue(target, Remap(f.GetValue(source), map));
			target.OnCloned();
		}

		static object Remap(object value, Dictionary<Object, Object> map)
		{
			if (value is Object o)
				return map.TryGetValue(o, out var copy) ? copy : o;
			if (value is Array array)
			{
				var copy = (Array)array.Clone();
				for (int i = 0; i < copy.Length; i++)
					copy.SetValue(Remap(copy.GetValue(i), map), i);
				return copy;
			}
			if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
			{
				var copy = (IList)Activator.CreateInstance(value.GetType());
				foreach (var item in list)
					copy.Add(Remap(item, map));
				return copy;
			}
			// Any other value, such as an instance of a plain class or a dictionary, is shared
			// between original and copy, whereas Unity deep-copies serializable classes held in
			// serialized fields.
			return value;
		}
	}
}
