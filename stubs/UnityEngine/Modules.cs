// Stand-in for the engine's built-in components and services (UnityEngine): camera, screen, triggers,
// renderers, text, textures, audio, animation and JSON. Nothing is drawn or heard.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
	public enum RuntimePlatform { WindowsEditor, WindowsPlayer, LinuxPlayer }

	public static class Application
	{
		/// <summary>
		/// Always reports LinuxPlayer whatever the host is, while Unity reports the platform
		/// actually running.
		/// </summary>
		public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
		public static string streamingAssetsPath { get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); } }
	}

	public struct Resolution
	{
		public int width, height;
		public override string ToString() { return width + " x " + height; }
	}

	/// <summary>A screen with a few resolutions; SetResolution only records the choice.</summary>
	public static class Screen
	{
		static Resolution current;
		public static bool fullScreen;
		public static Resolution[] resolutions
		{
			// A fixed list of three sizes, where Unity lists the modes the display supports.
			get { return new[] { new Resolution { width = 1280, height = 720 }, new Resolution { width = 1600, height = 900 }, new Resolution { width = 1920, height = 1080 } }; }
		}
		public static int width { get { return current.width; } }
		public static int height { get { return current.height; } }

		public static void SetResolution(int width, int height, bool fullscreen)
		{
			current = new Resolution { width = width, height = height };
			fullScreen = fullscreen;
		}

		internal static void Reset() { SetResolution(1920, 1080, true); }

		static Screen() { Reset(); }
	}

	/// <summary>An orthographic camera looking down the z axis.</summary>
	public class Camera : Behaviour
	{
		public float orthographicSize = 10;

		/// <summary>
		/// Returns the first live Camera of any tag, where Unity returns the first enabled camera
		/// tagged MainCamera.
		/// </summary>
		public static Camera main { get { return Engine.Live().OfType<Camera>().FirstOrDefault(); } }
		public float aspect { get { return (float)Screen.width / Screen.height; } }

		public Vector3 WorldToScreenPoint(Vector3 p)
		{
			Vector3 d = p - transform.position;
			return new Vector3(Screen.width * (0.5f + d.x / (2 * orthographicSize * aspect)), Screen.height * (0.5f + d.y / (2 * orthographicSize)), d.z);
		}
	}

	public static class Physics
	{
		public static Vector3 gravity = new Vector3(0, -9.81f, 0);

		/// <summary>Sends OnTriggerEnter to both objects when two colliders start to overlap and either is a trigger.</summary>
		internal static void Step()
		{
			var colliders = Engine.roots.ToArray().SelectMany(Colliders).ToArray();
			var now = new HashSet<long>();
			var entered = new List<(Collider, Collider)>();
			for (int i = 0; i < colliders.Length; i++)
				for (int j = i + 1; j < colliders.Length; j++)
				{
					Collider a = colliders[i], b = colliders[j];
					if (!(a.isTrigger || b.isTrigger) || a.gameObject == b.gameObject || !a.bounds.Intersects(b.bounds))
						continue;
					long key = ((long)Math.Min(a.instanceId, b.instanceId) << 32) | (uint)Math.Max(a.instanceId, b.instanceId);
					now.Add(key);
					if (!Engine.overlaps.Contains(key))
						entered.Add((a, b));
				}
			Engine.overlaps = now;
			foreach (var (a, b) in entered)
			{
				SendTrigger(a, b);
				SendTrigger(b, a);
			}
		}

		static IEnumerable<Collider> Colliders(GameObject go)
		{
			if (!go.activeInHierarchy)
				yield break;
			foreach (var c in go.components.OfType<Collider>())
				if (c.enabled && !c.destroyed)
					yield return c;
			foreach (var child in go.transform.children.ToArray())
				foreach (var c in Colliders(child.gameObject))
					yield return c;
		}

		static void SendTrigger(Collider self, Collider other)
		{
			foreach (var mb in self.gameObject.components.OfType<MonoBehaviour>().ToArray())
				if (mb.awoken && mb.enabled && !mb.destroyed && mb.gameObject.activeInHierarchy)
					Engine.Call(mb, "OnTriggerEnter", other);
		}
	}

	public struct LayerMask
	{
		static readonly string[] names = { "Default", "", "", "", "", "", "", "", "branch", "lumberHead" };
		public static int NameToLayer(string layerName) { return Array.IndexOf(names, layerName); }
	}

	public enum CollisionDetectionMode { Discrete }

	/// <summary>
	/// Holds fields only: nothing here moves the body or applies gravity or velocity, unlike
	/// Unity's physics.
	/// </summary>
	public class Rigidbody : Component
	{
		public bool isKinematic, useGravity = true;
		public Vector3 velocity, angularVelocity;
		public CollisionDetectionMode collisionDetectionMode;
	}

	/// <summary>A box (center, size) around its object's world position, scaled with the object.</summary>
	public class Collider : Component
	{
		public bool enabled = true;
		public bool isTrigger;
		public Vector3 center;
		public Vector3 size = Vector3.one;

		public Bounds bounds
		{
			get
			{
				Vector3 scale = transform.lossyScale;
				return new Bounds(transform.position + Vector3.Scale(scale, center), Vector3.Scale(scale, size));
			}
		}
	}

	public class Texture : Object
	{
		public int width, height;
		public FilterMode filterMode;
	}

	public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
	public enum FilterMode { Point }

	/// <summary>A real pixel array; the screen that ReadPixels reads is blank.</summary>
	public class Texture2D : Texture
	{
		readonly Color[] pixels;
		readonly TextureFormat format;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
		{
			this.width = width;
			this.height = height;
			format = textureFormat;
			pixels = new Color[width * height];
		}

		public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
		/// <summary>
		/// Out-of-range coordinates are always clamped, whereas Unity follows the texture's wrap
		/// mode.
		/// </summary>
		public Color GetPixel(int x, int y) { return pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)]; }

		public void LoadRawTextureData(byte[] data)
		{
			int step = format == TextureFormat.RGB24 ? 3 : 4;
			if (data.Length < pixels.Length * step)
				throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
			for (int i = 0; i < pixels.Length; i++)
				pixels[i] = new Color(data[i * step] / 255f, data[i * step + 1] / 255f, data[i * step + 2] / 255f, step == 4 ? data[i * step + 3] / 255f : 1f);
		}

		public void ReadPixels(Rect source, int destX, int destY)
		{
			for (int y = 0; y < (int)source.height && destY + y < height; y++)
				for (int x = 0; x < (int)source.width && destX + x < width; x++)
					SetPixel(destX + x, destY + y, Color.black);
		}

		/// <summary>
		/// Does nothing, since pixels are read straight from the array; Unity uploads them to the
		/// GPU here.
		/// </summary>
		public void Apply() { }
	}

	public class Material : Object
	{
		public Texture mainTexture;
		public Color color = Color.white;
		public Material() { }
		public Material(Material source) { mainTexture = source.mainTexture; color = source.color; }
	}

	/// <summary>Components that show text, so their renderer's bounds follow the text's width.</summary>
	internal interface ITextSource
	{
		string Shown { get; }
		float CharacterSize { get; }
	}

	public class Renderer : Component
	{
		public bool enabled = true;
		public Material sharedMaterial;
		bool ownsMaterial;
		public int sortingLayerID;
		public string sortingLayerName = "Default";
		public Rendering.ShadowCastingMode shadowCastingMode;
		public bool receiveShadows = true;

		/// <summary>The renderer's own copy of its material, made on first use as the engine does.</summary>
		public Material material
		{
			get
			{
				if (!ownsMaterial)
				{
					sharedMaterial = sharedMaterial == null ? new Material() : new Material(sharedMaterial);
					ownsMaterial = true;
				}
				return sharedMaterial;
			}
			set { sharedMaterial = value; ownsMaterial = true; }
		}

		internal override void OnCloned() { ownsMaterial = false; }

		/// <summary>Width is the shown text's characters times the character size, else one unit.</summary>
		public Bounds bounds
		{
			get
			{
				var text = gameObject.GetComponent<ITextSource>();
				Vector3 scale = transform.lossyScale;
				float w = text != null ? (text.Shown ?? "").Length * text.CharacterSize : 1, h = text != null ? text.CharacterSize : 1;
				return new Bounds(transform.position, new Vector3(w * scale.x, h * scale.y, 0));
			}
		}
	}

	public class MeshRenderer : Renderer { }

	public enum TextAlignment { Left }
	public enum TextAnchor { UpperLeft }
	public enum FontStyle { Normal }
	public class Font : Object { }

	[RequireComponent(typeof(MeshRenderer))]
	public class TextMesh : Component, ITextSource
	{
		public string text = "";
		public Color color = Color.white;
		public TextAlignment alignment;
		public TextAnchor anchor;
		public float characterSize = 1;
		public Font font;
		public int fontSize;
		public FontStyle fontStyle;
		public bool richText = true;
		public float tabSize = 4;
		public float lineSpacing = 1;
		public float offsetZ;
		string ITextSource.Shown { get { return text; } }
		float ITextSource.CharacterSize { get { return characterSize; } }
	}

	public class AudioClip : Object
	{
		public delegate void PCMReaderCallback(float[] data);
		public delegate void PCMSetPositionCallback(int position);

		internal PCMReaderCallback reader;
		internal PCMSetPositionCallback setPosition;
		public int samples, channels, frequency;

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
		{
			return Create(name, lengthSamples, channels, frequency, stream, null, null);
		}

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
		{
			// A clip that is not streamed drops the read callback, so it is never called, whereas
			// Unity calls it once at creation to fill the clip.
			return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, reader = stream ? pcmreadercallback : null, setPosition = pcmsetpositioncallback };
		}
	}

	/// <summary>Plays silently; a streamed clip's read callback is called for the samples each frame plays.</summary>
	public class AudioSource : Behaviour
	{
		public AudioClip clip;
		public bool loop;
		public float volume = 1;
		public float spatialBlend;
		double position;
		bool playing;

		public bool isPlaying { get { return playing && clip; } }

		public void Play()
		{
			playing = true;
			position = 0;
			if (clip && clip.setPosition != null)
				clip.setPosition(0);
		}

		public void Stop() { playing = false; }
		/// <summary>
		/// Does nothing, unlike Unity, which plays the clip once over the current sound.
		/// </summary>
		public void PlayOneShot(AudioClip clip) { }

		internal override void Awoken() { Engine.frameAdvanced += Advance; }

		void Advance(float seconds)
		{
			if (destroyed)
			{
				Engine.frameAdvanced -= Advance;
				return;
			}
			if (!isPlaying || !isActiveAndEnabled)
				return;
			int count = (int)(position + seconds * clip.frequency * clip.channels) - (int)position;
			position += seconds * clip.frequency * clip.channels;
			if (clip.reader != null && count > 0)
				clip.reader(new float[count]);
			if (!loop && clip.reader == null && position >= clip.samples * clip.channels)
				playing = false;
		}
	}

	public class AnimationClip : Object
	{
		public float length = 1;
	}

	public class AnimationState
	{
		public float normalizedTime;
	}

	public class Animation : Behaviour
	{
		public AnimationClip clip;
		readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();

		public AnimationState this[string name]
		{
			get
			{
				if (!states.TryGetValue(name, out var state))
					states[name] = state = new AnimationState();
				return state;
			}
		}

		/// <summary>
		/// Plays nothing and only reports whether a clip is set, so normalizedTime never advances.
		/// </summary>
		public bool Play() { return clip; }
		public void Sample() { }
	}

	public class Tree : Component { }

	public static class JsonUtility
	{
		static readonly System.Text.Json.JsonSerializerOptions options = new System.Text.Json.JsonSerializerOptions { IncludeFields = true };
		public static T FromJson<T>(string json) { return System.Text.Json.JsonSerializer.Deserialize<T>(json, options); }
	}
}

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode { Off }
}
