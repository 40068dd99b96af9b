// Stands in for the Unity 4 engine (UnityEngine.dll): only the members that the game's scripts and its host call.
// Components with no rendering, sound or dynamics: each holds its state for the host to show.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Rigidbody : Component
	{
		public Vector3 velocity, angularVelocity, centerOfMass;
		public float mass = 1;
	}

	public class Collider : Component
	{
		public bool enabled = true;
		public bool isTrigger;
	}

	public class SphereCollider : Collider
	{
		public float radius = 0.5f;
	}

	public struct WheelFrictionCurve
	{
		public float extremumSlip, extremumValue, asymptoteSlip, asymptoteValue, stiffness;
	}

	public struct WheelHit
	{
		public float sidewaysSlip;
	}

	public class WheelCollider : Collider
	{
		public float motorTorque, brakeTorque, rpm, radius = 0.5f;
		public WheelFrictionCurve forwardFriction, sidewaysFriction;
		// The ground contact, whose sideways slip the host sets.
		public WheelHit groundHit;

		public bool GetGroundHit(out WheelHit hit)
		{
			hit = groundHit;
			return true;
		}
	}

	public class Collision
	{
		public Collider collider;
	}

	public struct Ray
	{
		public Vector3 origin, direction;
	}

	public struct RaycastHit
	{
		public Collider collider;
	}

	public class Texture2D : Object
	{
		public Texture2D(int width, int height)
		{
		}
	}

	public class Material
	{
		public Color color = Color.white;
		public Texture2D mainTexture;
		public Vector2 mainTextureOffset;
		readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

		public void SetColor(string propertyName, Color value)
		{
			colors[propertyName] = value;
		}

		internal Material Clone()
		{
			return (Material)MemberwiseClone();
		}
	}

	public class Renderer : Component
	{
		public bool enabled = true;
		public Material material = new Material();
	}

	public class TextMesh : Component
	{
		public string text = string.Empty;
		public float characterSize = 1;
		public Color color = Color.white;
	}

	public class AudioClip : Object
	{
	}

	public class AudioSource : Behaviour
	{
		public float pitch = 1;
		public bool isPlaying;

		public void Play() { isPlaying = true; }
		public void PlayDelayed(float delay) { isPlaying = true; }
		public void Pause() { isPlaying = false; }

		public static void PlayClipAtPoint(AudioClip clip, Vector3 position)
		{
		}
	}

	public class Animator : Behaviour
	{
		// The triggers set and not yet reset or shown, for the host to show.
		public readonly List<string> triggers = new List<string>();

		public void SetTrigger(string name) { triggers.Add(name); }
		public void ResetTrigger(string name) { triggers.Remove(name); }
	}

	public class Camera : Behaviour
	{
		// The enabled camera tagged MainCamera.
		public static Camera main
		{
			get { return Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera")); }
		}

		public Ray ScreenPointToRay(Vector3 position)
		{
			return new Ray { origin = transform.position, direction = transform.rotation * Vector3.forward };
		}
	}
}
