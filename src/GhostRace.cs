/*
 * Records the car's pose at a fixed interval into compressed per-level text files, or replays a
 * file by moving a ghost car between its samples. StartRecordOrPlay must run first, since it sets
 * the start time and the started flag that Update checks. In record mode Update appends samples to
 * the shared StringBuilder and StopRecordOrPlay saves it. In play mode LoadGameData fills six
 * parallel lists, one entry per sample, and SetTarget interpolates along them each frame.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Text;
using System.IO;
using System.Globalization;

public class GhostRace : MonoBehaviour
{
	public Transform[] steering;
	public Transform[] wheels;
	public Transform model;
	public CarScript carScript;
	public AudioSource engine;

	public float frequency = 0.5f;

	float timeStarted;
	float timer;
	StringBuilder sb;
	/// <summary>
	/// Values are truncated to three decimals: 12.34567 becomes (int)12345.67 = 12345, then 12.345.
	/// </summary>
	float sensitivity = 1000;

	List<float> times = new List<float>();
	List<Vector3> positions = new List<Vector3>();
	List<Quaternion> rotations = new List<Quaternion>();
	List<Quaternion> steerings = new List<Quaternion>();
	List<Quaternion> models = new List<Quaternion>();
	List<float> rpms = new List<float>();

	int targetIndex;
	float timeFrom, timeTo;
	Vector3 fromPosition, toPosition;
	Quaternion fromRotation, toRotation;
	Quaternion fromSteer, toSteer;
	Quaternion fromModel, toModel;
	Quaternion fromBow, toBow;
	float rpm;
	public Modes mode = Modes.PLAY;
	bool started;
	float lastUpdate;
	Transform proximityCar;
	Material[] modelMaterials;
	
	public enum Modes {RECORD,PLAY};

	void Start ()
	{
		Renderer[] renderers = model.GetComponentsInChildren<Renderer>();
		modelMaterials = new Material[renderers.Length];
		for (int i=0; i<modelMaterials.Length; i++)
		{
			modelMaterials[i] =  renderers[i].material;
		}
		if (carScript)
		{
			proximityCar = carScript.transform;
		}
	}
	
	public void StartRecordOrPlay(string id)
	{
		targetIndex = 0;
		timeStarted = Time.time;
		started = true;
		if (mode == Modes.RECORD)
		{
			sb = new StringBuilder();
			RecordPosition();
		}
		else
		{
			if (isReplay)
			{
				LoadGameData("GameLast"+GameLoop.currentLevel);
			}
			else
			{
				LoadGameData("GameRecord"+id+GameLoop.currentLevel);
			}
			SetTarget();
			if (engine && GameLoop.soundMode)
			{
				engine.Play();
			}
		}
	}
	
	public void StopRecordOrPlay()
	{
		started = false;
		if (mode == Modes.RECORD)
		{
			Save(false);
		}
	}

	void Update ()
	{
		if (started && Time.timeScale > 0)
		{
			if (mode == Modes.RECORD)
			{
				RecordPosition();
			}
			else
			{
				SetTarget();
				if (!isReplay)
				{
					// The ghost's alpha grows with its distance from the player's car: 10 units
					// gives 0.5, and 20 or more gives 1. proximityCar is set in Start only when
					// carScript is assigned.
					float distAlpha = Mathf.Clamp((transform.position-proximityCar.position).magnitude/20,0,1);
					Color col = new Color(1,1,1,distAlpha);
					for (int i=0; i<modelMaterials.Length; i++)
					{
						modelMaterials[i].color = col;
					}
				}
				if (engine)
				{
					if (GameLoop.soundMode)
					{
						// Pitch follows rpm, wrapping every 3300: rpm 4000 gives 0.5 + 700/1200 ≈
						// 1.08, and SmoothStep eases the current pitch toward it.
						float pitch = 0.5f + (rpm%3300)/1200;
						engine.pitch = Mathf.SmoothStep(engine.pitch,pitch,0.2f);
					}
					else
					{
						engine.Pause();
					}
				}
			}
		}
	}
	
	public bool isReplay;
	void RecordPosition()
	{
		if (Time.time >= timer + frequency)
		{
			timer = Time.time;
			// Each sample has 11 comma fields and ends with '|': time, position, Euler rotation,
			// steering yaw, model z lean, model x lean and whole rpm. At most one sample is
			// written per frequency seconds.
			sb.AppendFormat(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10}|", 
							//time
			                (int)((Time.time-timeStarted)*sensitivity)/sensitivity,
							//position
			                (int)(transform.position.x*sensitivity)/sensitivity, 
			                (int)(transform.position.y*sensitivity)/sensitivity, 
			                (int)(transform.position.z*sensitivity)/sensitivity, 
							//rotation
			                (int)(transform.eulerAngles.x*sensitivity)/sensitivity, 
			                (int)(transform.eulerAngles.y*sensitivity)/sensitivity, 
			                (int)(transform.eulerAngles.z*sensitivity)/sensitivity, 
							//steering, car lean side to side, front to back, rpm
			                (int)(steering[0].localEulerAngles.y*sensitivity)/sensitivity, 
			                (int)(model.localEulerAngles.z*sensitivity)/sensitivity,
			                (int)(model.localEulerAngles.x*sensitivity)/sensitivity,
			                (int)carScript.rpm);
		}
	}
	
	void LoadGameData(string levelName)
	{
		times.Clear();
		positions.Clear();
		rotations.Clear();
		steerings.Clear();
		models.Clear();
		rpms.Clear();
		string encodeString = File.ReadAllText(Path.Combine(Application.persistentDataPath,levelName+".gd"));
		string drive = Zipper.UnzipString(encodeString);
		// The text ends with '|', so the last split element is empty and the loop stops before it.
		string[] points = drive.Split('|');
		
		for (int i=0;i<points.Length-1;i++)
		{
			string[] parts = points[i].Split(',');
			times.Add(float.Parse(parts[0],CultureInfo.InvariantCulture));
			positions.Add(new Vector3(float.Parse(parts[1],CultureInfo.InvariantCulture),float.Parse(parts[2],CultureInfo.InvariantCulture),float.Parse(parts[3],CultureInfo.InvariantCulture)));
			rotations.Add(Quaternion.Euler(float.Parse(parts[4],CultureInfo.InvariantCulture),float.Parse(parts[5],CultureInfo.InvariantCulture),float.Parse(parts[6],CultureInfo.InvariantCulture)));
			steerings.Add(Quaternion.Euler(0,float.Parse(parts[7],CultureInfo.InvariantCulture),0));
			// The z lean was stored in field 8 and the x lean in field 9, so they are read back
			// swapped.
			models.Add(Quaternion.Euler(float.Parse(parts[9],CultureInfo.InvariantCulture),0,float.Parse(parts[8],CultureInfo.InvariantCulture)));
			rpms.Add(float.Parse(parts[10],CultureInfo.InvariantCulture));
		}
	}

	void SetTarget()
	{
		int newIndex = targetIndex;
		// Advances to the first sample whose time has not yet passed, and never beyond the last
		// one. Example: with times 0, 0.5 and 1.0 and 0.7 s elapsed, the index moves from 0 to 2.
		while (newIndex < times.Count-1 && Time.time-timeStarted > times[newIndex])
		{
			newIndex = (newIndex+1)%times.Count;
		}
		if (newIndex > targetIndex)
		{
			// The old target becomes the start of the segment and the new sample its end; rpm
			// jumps straight to the new value.
			fromPosition = positions[targetIndex];
			fromRotation = rotations[targetIndex];
			fromSteer = steerings[targetIndex];
			fromModel = models[targetIndex];
			timeFrom = times[targetIndex];
			targetIndex = newIndex;
			toPosition = positions[targetIndex];
			toRotation = rotations[targetIndex];
			toSteer = steerings[targetIndex];
			toModel = models[targetIndex];
			rpm = rpms[targetIndex];
			timeTo = times[targetIndex];
		}
		// Once the last sample is the target the wheels stop, and a replay reports that playback
		// is over.
		if (newIndex == times.Count-1)
		{
			rpm = 0;
			if (isReplay)
			{
				GameLoop.me.PlaybackOver();
			}
		}
		// Both times are 0 until the first segment is set, so this check prevents a division by
		// zero. Lerp and Slerp clamp t to 0..1, so the upper limit of 2 holds the pose at the
		// target.
		if (timeTo-timeFrom > 0)
		{
			float t = Mathf.Clamp((Time.time-timeStarted-timeFrom)/(timeTo-timeFrom),0,2);
			transform.position = Vector3.Lerp(fromPosition,toPosition,t);
			transform.rotation = Quaternion.Slerp(fromRotation,toRotation,t);
			model.localRotation = Quaternion.Slerp(fromModel,toModel,t);
			for (int i=0; i<steering.Length; i++)
			{
				steering[i].localRotation = Quaternion.Slerp(fromSteer,toSteer,t);
			}
		}
		for (int i=0;i<wheels.Length;i++)
		{
			// Turns each wheel by rpm*60 degrees per call, regardless of frame time.
			wheels[i].Rotate(rpm*60,0,0,Space.Self);
		}
		lastUpdate = Time.time;
	}
	
	/// <summary>
	/// isHighest picks the GameRecord file over GameLast. Both file names carry the level and hold
	/// the zipped text, and any write exception is discarded.
	/// </summary>
	void Save(bool isHighest)
	{
		try
		{
			if (isHighest)
			{
				File.WriteAllText(Path.Combine(Application.persistentDataPath,"GameRecord"+GameLoop.currentLevel+".gd"),Zipper.ZipString(sb.ToString()));
			}
			else
			{
				File.WriteAllText(Path.Combine(Application.persistentDataPath,"GameLast"+GameLoop.currentLevel+".gd"),Zipper.ZipString(sb.ToString()));
			}
		}
		catch
		{
		}
	}
	
	public string GetDriveData()
	{
		return sb.ToString();
	}
	
	void RecordOrPlay(string id)
	{
		// Any exception while starting, such as a missing or unreadable ghost file, deactivates
		// this ghost.
		try
		{
			StartRecordOrPlay(id);
		}
		catch
		{
			gameObject.SetActive(false);
		}
	}

	void OnTriggerEnter (Collider col)
	{
		// Only a replay ghost checks in at checkpoints.
		if (isReplay && col.CompareTag("Checkpoint"))
		{
			col.SendMessage("CheckIn");
		}
	}
	
	void OnCollisionEnter (Collision col)
	{
		// A replay also cracks crates, adding 20 points for each one.
		if (isReplay && col.collider.CompareTag("Crate"))
		{
			col.collider.gameObject.AddComponent<Crack>();
			GameLoop.me.score += 20;
		}
	}
}
