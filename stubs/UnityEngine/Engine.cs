// Stands in for the Unity 4 engine (UnityEngine.dll): only the members that the game's scripts and its host call.
// The frame loop that the host drives, scenes, time, input, settings, files, the web and the physics checks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
	public static class Engine
	{
		// Builds the scene of that name in code; the host registers it.
		public static Action<string> sceneBuilder;
		// Set by a host that runs frames faster than the clock: a coroutine's WWW is then waited for.
		public static bool waitForWeb;
		internal static List<GameObject> objects = new List<GameObject>();
		internal static List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		internal static List<KeyValuePair<float, GameObject>> destroys = new List<KeyValuePair<float, GameObject>>();
		internal static bool building;
		internal static int frameCount;
		static string pendingScene;
		static HashSet<Tuple<Rigidbody, Collider>> contacts = new HashSet<Tuple<Rigidbody, Collider>>();

		public static void Reset()
		{
			foreach (GameObject go in objects.ToArray()) DestroyNow(go);
			destroys.Clear();
			contacts.Clear();
			pendingScene = null;
			Time.time = 0;
			Time.timeScale = 1;
			Input.touches = new Touch[0];
			Input.acceleration = Vector3.zero;
		}

		internal static void LoadLevel(string name)
		{
			pendingScene = name;
		}

		// Ends the scene (all but DontDestroyOnLoad objects), has the host build the next, then wakes its behaviours.
		public static void LoadScene(string name)
		{
			foreach (GameObject go in objects.Where(o => !o.keep && o.transform.parent == null).ToArray()) DestroyNow(go);
			building = true;
			sceneBuilder(name);
			building = false;
			foreach (MonoBehaviour b in behaviours.ToArray())
			{
				if (!b.awoken && b.gameObject.activeInHierarchy) Wake(b);
			}
		}

		public static void Frame(float seconds)
		{
			frameCount++;
			Time.deltaTime = seconds * Time.timeScale;
			Time.time += Time.deltaTime;
			if (Time.timeScale > 0)
			{
				// FixedUpdate runs exactly once per Frame with the frame's scaled delta, and not
				// at all while timeScale is 0. Unity instead runs it on its own fixed step, zero
				// or more times a frame.
				Each("FixedUpdate");
				Contacts();
			}
			Each("Update");
			foreach (MonoBehaviour b in behaviours.ToArray())
			{
				foreach (Routine r in b.routines.ToArray())
				{
					if (b.gameObject.activeInHierarchy && b.routines.Contains(r) && r.Ready && !r.Step()) b.routines.Remove(r);
				}
			}
			Each("LateUpdate");
			foreach (KeyValuePair<float, GameObject> d in destroys.ToArray())
			{
				if (d.Key <= Time.time)
				{
					destroys.Remove(d);
					DestroyNow(d.Value);
				}
			}
			Input.EndFrame();
			if (pendingScene != null)
			{
				string scene = pendingScene;
				pendingScene = null;
				LoadScene(scene);
			}
		}

		// The app goes to (true) or comes back from (false) the background.
		public static void ApplicationPause(bool paused)
		{
			foreach (MonoBehaviour b in behaviours.ToArray())
			{
				if (b.gameObject.activeInHierarchy) Call(b, "OnApplicationPause", paused);
			}
		}

		static void Each(string method)
		{
			foreach (MonoBehaviour b in behaviours.ToArray())
			{
				if (!b.enabled || !b.gameObject.activeInHierarchy) continue;
				if (!b.started)
				{
					b.started = true;
					Call(b, "Start", null);
				}
				Call(b, method, null);
			}
		}

		internal static void Wake(MonoBehaviour b)
		{
			if (!b.awoken)
			{
				b.awoken = true;
				Call(b, "Awake", null);
			}
			if (b.enabled) Call(b, "OnEnable", null);
		}

		internal static void Activated(GameObject go, bool on)
		{
			if (building) return;
			foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>())
			{
				if (on && b.gameObject.activeInHierarchy) Wake(b);
				else if (!on && b.gameObject.activeSelf && b.awoken)
				{
					b.routines.Clear();
					if (b.enabled) Call(b, "OnDisable", null);
				}
			}
		}

		internal static bool Call(Component target, string method, object arg)
		{
			MethodInfo m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			int parameters = m == null ? 2 : m.GetParameters().Length;
			if (parameters > 1) return false;
			try
			{
				m.Invoke(target, parameters == 0 ? null : new object[] { arg });
			}
			catch (TargetInvocationException e)
			{
				Debug.Log(e.InnerException);
			}
			return true;
		}

		internal static bool WaitFor(WWW www)
		{
			return waitForWeb && www.task.Wait(10000);
		}

		static void DestroyNow(GameObject go)
		{
			if (go.destroyed) return;
			foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
			foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>())
			{
				if (b.awoken) Call(b, "OnDestroy", null);
				behaviours.Remove(b);
			}
			foreach (Component c in go.components) c.destroyed = true;
			go.destroyed = true;
			go.transform.SetParent(null);
			objects.Remove(go);
		}

		// Clones the hierarchy with its components' public fields; each renderer gets its own material.
		internal static GameObject Clone(GameObject original, Transform parent)
		{
			GameObject go = new GameObject(parent == null ? original.name + "(Clone)" : original.name);
			go.tag = original.tag;
			go.active = original.active;
			foreach (Component c in original.components)
			{
				Component copy = c is Transform ? go.transform : go.Attach((Component)Activator.CreateInstance(c.GetType()));
				for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
				{
					foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
					{
						object value = f.GetValue(c);
						f.SetValue(copy, value is Material ? ((Material)value).Clone() : value);
					}
				}
			}
			go.transform.SetParent(parent);
			foreach (Transform child in original.transform.children) Clone(child.gameObject, go.transform);
			return go;
		}

		// No dynamics: a body that comes within an active sphere collider's radius gets OnTriggerEnter, or else
		// OnCollisionEnter, once as it enters.
		static void Contacts()
		{
			HashSet<Tuple<Rigidbody, Collider>> now = new HashSet<Tuple<Rigidbody, Collider>>();
			foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>())
			{
				foreach (SphereCollider col in Object.FindObjectsOfType<SphereCollider>())
				{
					Tuple<Rigidbody, Collider> pair = Tuple.Create(body, (Collider)col);
					if (!col.enabled || (body.transform.position - col.transform.position).magnitude > col.radius) continue;
					now.Add(pair);
					if (contacts.Contains(pair) || !body.gameObject.activeInHierarchy) continue;
					if (col.isTrigger) body.SendMessage("OnTriggerEnter", col, SendMessageOptions.DontRequireReceiver);
					else body.SendMessage("OnCollisionEnter", new Collision { collider = col }, SendMessageOptions.DontRequireReceiver);
				}
			}
			// Only sphere colliders are tested, and no exit or stay messages follow, unlike Unity.
			contacts = now;
		}
	}

	public static class Time
	{
		public static float time { get; internal set; }
		public static float deltaTime { get; internal set; }
		public static float timeScale { get; set; } = 1;
	}

	public static class Application
	{
		public static int targetFrameRate { get; set; }

		// The setting DRIFT_DATA, so that two players on one machine keep apart.
		public static string persistentDataPath
		{
			get
			{
				string path = Environment.GetEnvironmentVariable("DRIFT_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "midnightdrift");
				Directory.CreateDirectory(path);
				return path;
			}
		}

		public static void LoadLevelAsync(string name)
		{
			// Unity's call returns an AsyncOperation and loads in the background. Here nothing is
			// returned, and the scene is swapped at the end of the current Frame.
			Engine.LoadLevel(name);
		}

		public static void OpenURL(string url)
		{
			// Only logs the URL, where Unity opens it.
			Debug.Log("Open URL: " + url);
		}
	}

	public static class Screen
	{
		/// <summary>
		/// A fixed 1280 by 720, where Unity reports the real screen or window size.
		/// </summary>
		public static int width { get; } = 1280;
		public static int height { get; } = 720;
		public static int sleepTimeout { get; set; }
	}

	public static class SleepTimeout
	{
		public const int NeverSleep = -1;
	}

	/// <summary>
	/// Only five keys, where Unity's KeyCode covers every key.
	/// </summary>
	public enum KeyCode { Escape, LeftArrow, RightArrow, UpArrow, DownArrow }

	public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

	public struct Touch
	{
		public Vector2 position;
		public TouchPhase phase;
	}

	// Answers what the host sets: keys and mouse buttons held (and their first frame down), touches, acceleration.
	public static class Input
	{
		static readonly HashSet<object> held = new HashSet<object>(), down = new HashSet<object>();

		public static Vector3 mousePosition { get; set; }
		public static Vector3 acceleration { get; set; }
		/// <summary>
		/// Settable here so the host can feed touches. In Unity, touches is read-only.
		/// </summary>
		public static Touch[] touches { get; set; } = new Touch[0];
		public static int touchCount { get { return touches.Length; } }

		public static void Hold(object keyOrButton, bool on)
		{
			if (!on) held.Remove(keyOrButton);
			else if (held.Add(keyOrButton)) down.Add(keyOrButton);
		}

		public static bool GetKey(KeyCode key) { return held.Contains(key); }
		public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
		public static bool GetMouseButton(int button) { return held.Contains(button); }
		public static bool GetMouseButtonDown(int button) { return down.Contains(button); }

		internal static void EndFrame()
		{
			down.Clear();
		}
	}

	// Kept in a file under Application.persistentDataPath.
	public static class PlayerPrefs
	{
		static Dictionary<string, string> values;
		static string file;

		static Dictionary<string, string> Values()
		{
			string path = Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");
			if (path != file)
			{
				file = path;
				values = File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Split('\t')).ToDictionary(p => p[0], p => p[1]) : new Dictionary<string, string>();
			}
			return values;
		}

		static void Set(string key, string value)
		{
			Values()[key] = value;
			File.WriteAllLines(file, values.Select(p => p.Key + "\t" + p.Value));
		}

		public static int GetInt(string key, int defaultValue) { return Values().ContainsKey(key) ? int.Parse(values[key]) : defaultValue; }
		public static string GetString(string key, string defaultValue) { return Values().ContainsKey(key) ? values[key] : defaultValue; }
		public static void SetInt(string key, int value) { Set(key, value.ToString()); }
		public static void SetString(string key, string value) { Set(key, value); }
	}

	public class TextAsset : Object
	{
		public string text;

		public override string ToString()
		{
			return text;
		}
	}

	// Text assets from the Resources folder beside the game's library.
	public static class Resources
	{
		public static Object Load(string path)
		{
			// Only a .txt file becomes an asset, always a TextAsset. Unity loads any asset kind
			// from a Resources folder.
			string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".txt");
			return File.Exists(file) ? new TextAsset { name = path, text = File.ReadAllText(file) } : null;
		}
	}

	// A real HTTP GET, or a POST of its bytes as a form.
	public class WWW : IDisposable
	{
		static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false });
		internal readonly Task task;
		readonly string url;
		byte[] bytes = new byte[0];

		public WWW(string url) : this(url, null)
		{
		}

		public WWW(string url, byte[] postData)
		{
			this.url = url;
			task = Fetch(postData);
		}

		async Task Fetch(byte[] postData)
		{
			try
			{
				ByteArrayContent form = postData == null ? null : new ByteArrayContent(postData);
				if (form != null) form.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");
				HttpResponseMessage response = await (form == null ? client.GetAsync(url) : client.PostAsync(url, form));
				bytes = await response.Content.ReadAsByteArrayAsync();
				if (!response.IsSuccessStatusCode) error = (int)response.StatusCode + " " + response.ReasonPhrase;
			}
			catch (Exception e)
			{
				error = e.Message;
			}
		}

		public bool isDone { get { return task.IsCompleted; } }
		public string error { get; private set; }
		public string text { get { return Encoding.UTF8.GetString(bytes); } }
		/// <summary>
		/// Ignores the downloaded bytes and gives a blank 1-by-1 texture named after the URL, where
		/// Unity decodes the image.
		/// </summary>
		public Texture2D texture { get { return new Texture2D(1, 1) { name = url }; } }

		public void Dispose()
		{
		}

		public static string EscapeURL(string s)
		{
			return WebUtility.UrlEncode(s);
		}
	}

	public static class Debug
	{
		public static void Log(object message)
		{
			Console.WriteLine(message);
		}
	}

	public static class Physics
	{
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float distance, int layerMask)
		{
			// Always misses and leaves hitInfo empty, where Unity tests the scene's colliders
			// along the ray.
			hitInfo = new RaycastHit();
			return false;
		}
	}
}
