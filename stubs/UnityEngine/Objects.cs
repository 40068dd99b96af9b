// Stands in for the Unity 4 engine (UnityEngine.dll): only the members that the game's scripts and its host call.
// Objects: game objects, components, transforms, behaviours and their coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

	public enum Space { World, Self }

	public class HideInInspector : Attribute
	{
	}

	public class Object
	{
		public string name;
		internal bool destroyed;

		// A destroyed object equals null and tests false, as in Unity.
		public static implicit operator bool(Object o)
		{
			return !ReferenceEquals(o, null) && !o.destroyed;
		}

		public static bool operator ==(Object a, Object b)
		{
			return (!a || !b) ? (!a && !b) : ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b)
		{
			return !(a == b);
		}

		public static void Destroy(Object obj, float t = 0)
		{
			// Only a GameObject can be destroyed here: a component fails the cast and throws,
			// whereas Unity's Destroy also removes a single component.
			Engine.destroys.Add(new KeyValuePair<float, GameObject>(Time.time + t, (GameObject)obj));
		}

		public static Object Instantiate(Object original)
		{
			return Instantiate(original, ((GameObject)original).transform.position, ((GameObject)original).transform.rotation);
		}

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
		{
			GameObject go = Engine.Clone((GameObject)original, null);
			go.transform.position = position;
			go.transform.rotation = rotation;
			foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>())
			{
				if (b.gameObject.activeInHierarchy) Engine.Wake(b);
			}
			return go;
		}

		public static void DontDestroyOnLoad(Object target)
		{
			((GameObject)target).keep = true;
		}

		public static T[] FindObjectsOfType<T>() where T : Component
		{
			return Engine.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().ToArray();
		}
	}

	public sealed class GameObject : Object
	{
		public string tag = "Untagged";
		public readonly Transform transform;
		internal readonly List<Component> components = new List<Component>();
		internal bool active = true, keep;

		public GameObject(string name)
		{
			this.name = name;
			transform = Attach(new Transform());
			Engine.objects.Add(this);
		}

		public bool activeSelf { get { return active; } }

		public bool activeInHierarchy
		{
			get { return active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
		}

		public void SetActive(bool value)
		{
			bool was = activeInHierarchy;
			active = value;
			if (was != activeInHierarchy) Engine.Activated(this, !was);
		}

		internal T Attach<T>(T c) where T : Component
		{
			c.go = this;
			components.Add(c);
			if (c is MonoBehaviour) Engine.behaviours.Add(c as MonoBehaviour);
			return c;
		}

		public T AddComponent<T>() where T : Component, new()
		{
			T c = Attach(new T());
			if (c is MonoBehaviour && !Engine.building && activeInHierarchy) Engine.Wake(c as MonoBehaviour);
			return c;
		}

		public T GetComponent<T>() where T : Component
		{
			return components.OfType<T>().FirstOrDefault();
		}

		public T[] GetComponentsInChildren<T>() where T : Component
		{
			// Components of inactive children are included here, unlike Unity, whose default
			// GetComponentsInChildren leaves out inactive objects.
			return components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();
		}

		// Calls the method of that name, public or private, with no or one argument, on each component; not on an inactive object.
		public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
		{
			if (!activeInHierarchy) return;
			bool received = false;
			foreach (Component c in components.ToArray())
			{
				received |= Engine.Call(c, methodName, value);
			}
			if (!received && options == SendMessageOptions.RequireReceiver) Debug.Log("SendMessage " + methodName + " has no receiver!");
		}

		public void SendMessage(string methodName, SendMessageOptions options)
		{
			SendMessage(methodName, null, options);
		}

		public static GameObject Find(string name)
		{
			// Matches the whole name only; unlike Unity, a name with slashes is not followed as a
			// path down the hierarchy.
			return Engine.objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy);
		}
	}

	public class Component : Object
	{
		internal GameObject go;

		public GameObject gameObject { get { return go; } }
		public Transform transform { get { return go.transform; } }
		public Rigidbody rigidbody { get { return GetComponent<Rigidbody>(); } }
		public Renderer renderer { get { return GetComponent<Renderer>(); } }
		public Collider collider { get { return GetComponent<Collider>(); } }
		public AudioSource audio { get { return GetComponent<AudioSource>(); } }
		public string tag { get { return go.tag; } }

		public bool CompareTag(string tag)
		{
			return go.tag == tag;
		}

		public T GetComponent<T>() where T : Component
		{
			return go.GetComponent<T>();
		}

		public T[] GetComponentsInChildren<T>() where T : Component
		{
			return go.GetComponentsInChildren<T>();
		}

		public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
		{
			go.SendMessage(methodName, value, options);
		}

		public void SendMessage(string methodName, SendMessageOptions options)
		{
			go.SendMessage(methodName, null, options);
		}
	}

	public class Transform : Component
	{
		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;
		internal readonly List<Transform> children = new List<Transform>();
		Transform parentTransform;

		// Setting the parent keeps the world pose; null makes a root.
		public Transform parent
		{
			get { return parentTransform; }
			set
			{
				Vector3 p = position;
				Quaternion r = rotation;
				SetParent(value);
				position = p;
				rotation = r;
			}
		}

		internal void SetParent(Transform value)
		{
			if (parentTransform != null) parentTransform.children.Remove(this);
			parentTransform = value;
			if (value != null) value.children.Add(this);
		}

		public Vector3 position
		{
			// Ignores localScale, both the parent's here and the object's own, where Unity scales
			// a child's local position by its parents' scales.
			get { return parentTransform == null ? localPosition : parentTransform.position + parentTransform.rotation * localPosition; }
			set { localPosition = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position); }
		}

		public Quaternion rotation
		{
			get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
			set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
		}

		public Vector3 eulerAngles { get { return rotation.eulerAngles; } }
		public Vector3 localEulerAngles { get { return localRotation.eulerAngles; } }
		public int childCount { get { return children.Count; } }

		public Transform GetChild(int index)
		{
			return children[index];
		}

		public Transform FindChild(string name)
		{
			return children.FirstOrDefault(c => c.gameObject.name == name);
		}

		public void Rotate(float x, float y, float z, Space relativeTo)
		{
			if (relativeTo == Space.Self) localRotation = localRotation * Quaternion.Euler(x, y, z);
			else rotation = Quaternion.Euler(x, y, z) * rotation;
		}

		public void Translate(float x, float y, float z, Space relativeTo)
		{
			Vector3 v = new Vector3(x, y, z);
			position += relativeTo == Space.Self ? rotation * v : v;
		}
	}

	public class Behaviour : Component
	{
		bool isEnabled = true;

		public bool enabled
		{
			get { return isEnabled; }
			set
			{
				if (isEnabled == value) return;
				isEnabled = value;
				MonoBehaviour b = this as MonoBehaviour;
				if (b != null && b.awoken && go.activeInHierarchy) Engine.Call(b, value ? "OnEnable" : "OnDisable", null);
			}
		}
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool awoken, started;
		internal readonly List<Routine> routines = new List<Routine>();

		// Runs the routine to its first yield now, and on from the frames after.
		public void StartCoroutine(IEnumerator routine)
		{
			Routine r = new Routine { steps = routine };
			if (r.Step()) routines.Add(r);
		}

		public void StopAllCoroutines()
		{
			routines.Clear();
		}
	}

	internal class Routine
	{
		public IEnumerator steps;
		public float until;
		public int frame;

		public bool Ready
		{
			get
			{
				WWW www = steps.Current as WWW;
				return frame < Engine.frameCount && (www == null ? Time.time >= until : www.isDone || Engine.WaitFor(www));
			}
		}

		public bool Step()
		{
			try
			{
				if (!steps.MoveNext()) return false;
			}
			catch (Exception e)
			{
				Debug.Log(e.InnerException ?? e);
				return false;
			}
			WaitForSeconds wait = steps.Current as WaitForSeconds;
			until = wait == null ? 0 : Time.time + wait.seconds;
			frame = Engine.frameCount;
			return true;
		}
	}

	public sealed class WaitForSeconds
	{
		internal readonly float seconds;

		public WaitForSeconds(float seconds)
		{
			this.seconds = seconds;
		}
	}
}
