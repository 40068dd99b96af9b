// The host: does Unity's part for the game on the engine stand-in. It builds the Menu and Game scenes in code, with blank
// placeholders for art, runs the frames (60 a second) while a command runs, and takes the player's commands on standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Host
{
	// false in tests: frames run without waiting for the clock
	public static bool realTime = true;
	/// <summary>
	/// Every object made by Panel, plus the signin button, whose shown or hidden state Report
	/// lists. It is refilled per scene because loading a scene destroys the old objects.
	/// </summary>
	static List<GameObject> panels = new List<GameObject>();
	/// <summary>
	/// What the last Report printed, keyed by panel name or by "parent/text". It is cleared with
	/// each scene build so that the new scene's values all print once.
	/// </summary>
	static Dictionary<string, string> shown = new Dictionary<string, string>();

	public static void Main()
	{
		Console.Write(Start());
		string line;
		// Stops at end of input or a "quit" line. Each command is echoed before its changes so the
		// output reads as a transcript.
		while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
		{
			Console.WriteLine("> " + line);
			Console.Write(Do(line));
		}
	}

	public static string Start()
	{
		Engine.Reset();
		// When frames run faster than the clock, downloads started by coroutines are waited for,
		// so they finish within the frames that ask for them.
		Engine.waitForWeb = !realTime;
		// If DRIFT_SCORES is unset, the game's own score address is kept.
		GameLoop.scoreServiceUrl = Environment.GetEnvironmentVariable("DRIFT_SCORES") ?? GameLoop.scoreServiceUrl;
		// LoadScene calls this for the first scene and for any scene the game loads later. Any
		// name other than "Menu" builds the game scene.
		Engine.sceneBuilder = name =>
		{
			panels.Clear();
			shown.Clear();
			if (name == "Menu") BuildMenu();
			else BuildGame();
		};
		Engine.LoadScene("Menu");
		// 1.5 s is 90 frames for the menu to settle. Because shown is empty, the Report that
		// follows prints everything visible.
		Run(1.5f);
		return Report();
	}

	public static string Do(string line)
	{
		string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
		float number;
		// The last word is the command's number. If it is not a number, TryParse leaves 0, and a
		// blank line gives null, which also leaves 0. For example, "key Up 2" gives 2, and "wait"
		// alone gives 0, so Run(0) runs no frames.
		float.TryParse(words.LastOrDefault(), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
		switch (words.FirstOrDefault())
		{
		case null:
			return string.Empty;
		case "click":
			// The button is found by its Click id, not its object name; for example, "click
			// Scores" finds the object named HighScores. The test "if (button)" is false when
			// nothing matched.
			Click button = Object.FindObjectsOfType<Click>().FirstOrDefault(c => words.Length > 1 && c.id == words[1]);
			if (button) button.SendMessage("OnMouseUpAsButton");
			else Console.WriteLine("No button " + words.ElementAtOrDefault(1) + " is shown.");
			Run(0.1f);
			break;
		case "key":
			KeyCode key;
			// Arrow names are completed, so "key Left 1" becomes LeftArrow and "key Up 2" becomes
			// UpArrow. Escape is taken as it is, and any other word fails the parse.
			if (!Enum.TryParse(words.ElementAtOrDefault(1) + (words.ElementAtOrDefault(1) == "Escape" ? string.Empty : "Arrow"), out key))
			{
				return "Unknown key: " + line + "\n";
			}
			Input.Hold(key, true);
			// Escape is held for one frame, round(1/60 × 60) = 1, so the game sees a single press.
			// An arrow is held for the given seconds; for example, 2 gives 120 frames.
			Run(key == KeyCode.Escape ? 1 / 60f : number);
			Input.Hold(key, false);
			// Lets the game react to the release before reporting.
			Run(0.1f);
			break;
		case "wait":
			Run(number);
			break;
		case "drive":
			Drive();
			break;
		case "crate":
			Crate();
			break;
		case "drift":
			Slide(20);
			Run(number);
			// The report is taken while the rear wheels still slip, so drift texts show. Changes
			// during the 0.1 s after the slip ends appear in the next command's report, because
			// shown still holds the sliding state.
			string seen = Report();
			Slide(0);
			Run(0.1f);
			return seen;
		case "tilt":
			// Only the sideways axis is set, and the value stays until the next tilt. Engine.Reset
			// zeroes it only in Start.
			Input.acceleration = new Vector3(number, 0, 0);
			Run(0.1f);
			break;
		case "background":
		case "resume":
			// No frames run between the pause message and the report.
			Engine.ApplicationPause(words[0] == "background");
			break;
		default:
			return "Unknown command: " + line + "\n";
		}
		return Report();
	}

	public static void Run(float seconds)
	{
		// The frame count is seconds × 60, rounded: 0.1 s gives 6 frames and 0.5 s gives 30. Each
		// frame advances game time by 1/60 s whether or not realTime is on. The 16 ms sleep only
		// paces the clock.
		for (int i = 0; i < Math.Round(seconds * 60); i++)
		{
			Engine.Frame(1 / 60f);
			if (realTime) Thread.Sleep(16);
		}
	}

	// The car goes to the next checkpoint at 20 m/s, where the physics stand-in checks it in.
	static void Drive()
	{
		GameObject car = GameObject.Find("Car");
		// The next checkpoint is the Checkpoint with the lowest id.
		Checkpoint next = Object.FindObjectsOfType<Checkpoint>().OrderBy(c => c.id).FirstOrDefault();
		if (!car || !next)
		{
			Console.WriteLine("No car or checkpoint to drive to.");
			return;
		}
		Vector3 target = next.transform.position;
		// Keeps the target at ground height, so the car never climbs to the checkpoint's height.
		target.y = 0;
		// The car moves at most 1/3 m a frame, for at most 600 frames (10 s of game time, up to
		// 200 m). It stops once within 0.01 m. For example, a checkpoint 40 m ahead takes 120
		// frames.
		for (int i = 0; i < 600 && (target - car.transform.position).magnitude > 0.01f; i++)
		{
			Vector3 way = target - car.transform.position;
			Vector3 step = way.normalized * Mathf.Min(way.magnitude, 20 / 60f);
			// The direction is never zero here, because the loop runs only while more than 0.01 m
			// remain.
			car.transform.rotation = Quaternion.LookRotation(way);
			car.transform.position += step;
			// The speed is set to step × 60, so scripts reading the rigidbody see 20 m/s, or less
			// on the last short step.
			car.GetComponent<Rigidbody>().velocity = step * 60;
			Run(1 / 60f);
		}
		car.GetComponent<Rigidbody>().velocity = Vector3.zero;
		// Gives the checkpoint 30 frames to react after the car stops.
		Run(0.5f);
	}

	static void Crate()
	{
		GameObject car = GameObject.Find("Car");
		// Because car is tested inside the filter, a missing car empties the list, so one message
		// covers both cases. The nearest enabled crate collider is chosen.
		SphereCollider crate = Object.FindObjectsOfType<SphereCollider>().Where(c => c.enabled && c.CompareTag("Crate") && car)
			.OrderBy(c => (c.transform.position - car.transform.position).magnitude).FirstOrDefault();
		if (!crate)
		{
			Console.WriteLine("No car or crate to run into.");
			return;
		}
		// Puts the car at distance 0, within the crate's radius of 1. Crate colliders are not
		// triggers, so the next frame's contact check sends OnCollisionEnter.
		car.transform.position = crate.transform.position;
		Run(0.1f);
	}

	static void Slide(float slip)
	{
		// Matches RearLeft and RearRight from BuildGame. The slip is kept until the next call and
		// is returned by GetGroundHit.
		foreach (WheelCollider wheel in Object.FindObjectsOfType<WheelCollider>().Where(w => w.gameObject.name.StartsWith("Rear")))
		{
			wheel.groundHit.sidewaysSlip = slip;
		}
	}

	// What changed of what a player sees: panels shown or hidden, texts of shown TextMeshes, animator triggers.
	public static string Report()
	{
		StringBuilder sb = new StringBuilder();
		Dictionary<string, string> now = new Dictionary<string, string>();
		// activeInHierarchy makes a panel under a hidden parent count as hidden.
		foreach (GameObject panel in panels) now[panel.name] = panel.activeInHierarchy ? "shown" : "hidden";
		foreach (TextMesh text in Object.FindObjectsOfType<TextMesh>().Where(t => !t.renderer || t.renderer.enabled))
		{
			// The parent's name tells apart texts with the same name, for example "HUD/Score" and
			// "OpScore/Score". A later text with the same parent and own names overwrites the
			// earlier one.
			now[text.transform.parent.gameObject.name + "/" + text.gameObject.name] = text.text;
		}
		foreach (KeyValuePair<string, string> item in now)
		{
			string before;
			// Only new keys and changed values print. A text that disappears prints nothing, drops
			// out of shown, and prints again when it reappears.
			if (!shown.TryGetValue(item.Key, out before) || before != item.Value) sb.AppendLine("  " + item.Key + ": " + item.Value);
		}
		shown = now;
		foreach (Animator animator in Object.FindObjectsOfType<Animator>())
		{
			foreach (string trigger in animator.triggers) sb.AppendLine("  " + animator.gameObject.name + " trigger: " + trigger);
			// Cleared so each trigger is reported once. A trigger reset before the report never
			// shows.
			animator.triggers.Clear();
		}
		return sb.ToString();
	}

	static GameObject Node(string name, Transform parent, float x = 0, float z = 0)
	{
		GameObject go = new GameObject(name);
		go.transform.parent = parent;
		// The y position is always 0. x and z give the local place on the ground.
		go.transform.localPosition = new Vector3(x, 0, z);
		return go;
	}

	static GameObject Panel(string name, Transform parent, bool active)
	{
		GameObject go = Node(name, parent);
		go.AddComponent<Renderer>();
		// Inactive panels start hidden. While a scene is being built this does not wake or disable
		// behaviours.
		go.SetActive(active);
		panels.Add(go);
		return go;
	}

	static TextMesh Text(string name, Transform parent, string text)
	{
		GameObject go = Node(name, parent);
		go.AddComponent<Renderer>();
		TextMesh mesh = go.AddComponent<TextMesh>();
		mesh.text = text;
		return mesh;
	}

	static GameObject Button(string id, Transform parent, GameObject target, string name = null)
	{
		GameObject go = Node(name ?? id, parent);
		go.AddComponent<Renderer>();
		Click click = go.AddComponent<Click>();
		click.id = id;
		// The target receives "Clicked" with the id. The object's name defaults to the id.
		click.target = target;
		return go;
	}

	static Transform Model(Transform car)
	{
		// The car, ghost, replay and remote all share this body, with doors under "model" and a
		// "Photo" beside it.
		Transform model = Node("model", car).transform;
		model.gameObject.AddComponent<Renderer>();
		Node("door1", model).AddComponent<Renderer>();
		Node("door2", model).AddComponent<Renderer>();
		Node("Photo", car).AddComponent<Renderer>();
		return model;
	}

	static void BuildMenu()
	{
		GameObject go = Node("Menu", null);
		Menu menu = go.AddComponent<Menu>();
		Transform items = Node("MenuItems", null).transform;
		menu.menuItems = items.gameObject.AddComponent<Animator>();
		menu.optsItems = Node("Options", null).AddComponent<Animator>();
		menu.soundCheck = Node("SoundCheck", menu.optsItems.transform).AddComponent<Renderer>();
		menu.ghostCheck = Node("GhostCheck", menu.optsItems.transform).AddComponent<Renderer>();
		menu.tiltCheck = Node("TiltCheck", menu.optsItems.transform).AddComponent<Renderer>();
		menu.buttonsCheck = Node("ButtonsCheck", menu.optsItems.transform).AddComponent<Renderer>();
		menu.photo = Panel("Photo", null, true).GetComponent<Renderer>();
		Text("Name", menu.photo.transform, string.Empty);
		menu.defaultTexture = new Texture2D(1, 1) { name = "default" };
		Transform multi = Node("Multiplayer", items).transform;
		Node("Photo1", multi).AddComponent<Renderer>();
		Node("Photo2", multi).AddComponent<Renderer>();
		// Only the second player's photo gets a ScrollOffset.
		multi.FindChild("Photo2").gameObject.AddComponent<ScrollOffset>();
		Text("P1Name", multi, "Connecting...");
		Text("P2Name", multi, "Searching...");
		Transform select = Node("LevelSelect", items).transform;
		// The signin button is tracked like a panel so its visibility shows in reports. Other
		// buttons are not tracked.
		panels.Add(Button("signin", select, go, "SignIn"));
		Text("Text", Panel("GPWarning", select, true).transform, "Sign in to post your games");
		// Eight level buttons, start1 to start8, each with a "BEST" label, a best score starting
		// at "0" and a photo.
		menu.levels = new Transform[8];
		for (int i = 0; i < 8; i++)
		{
			Transform level = Button("start" + (i + 1), select, go).transform;
			Text("Text", level, "BEST");
			Text("Best", level, "0");
			Node("Photo", level).AddComponent<Renderer>();
			menu.levels[i] = level;
		}
		// Thirteen menu buttons, all sending to the Menu object.
		foreach (string id in "best single multi options back more buttons tilt ghost sounds startback signout multiback".Split(' '))
		{
			Button(id, items, go);
		}
		// The ad and its close button start hidden.
		Button("adclose", Panel("Ad", Node("FullScreenAd", null).transform, false).transform, go);
	}

	static void BuildGame()
	{
		GameObject go = Node("GameLoop", null);
		GameLoop loop = go.AddComponent<GameLoop>();
		Transform prefabs = Node("Prefabs", null).transform;
		// The templates sit under an inactive parent, so their components do not wake while they
		// are only templates.
		prefabs.gameObject.SetActive(false);
		GameObject point = Node("Checkpoint", prefabs);
		point.tag = "Checkpoint";
		point.AddComponent<Checkpoint>();
		point.AddComponent<Renderer>();
		point.AddComponent<AudioSource>();
		SphereCollider trigger = point.AddComponent<SphereCollider>();
		trigger.isTrigger = true;
		// The car gets OnTriggerEnter once it comes within 3 m of a checkpoint.
		trigger.radius = 3;
		foreach (string child in new[] { "Effect", "TimeBonus", "Finish" }) Node(child, point.transform).SetActive(false);
		GameObject crates = Node("Crates", prefabs);
		for (int i = 0; i < 2; i++)
		{
			// The two crates are placed 2.5 m apart on x, at 0 and 2.5. Their radius-1 colliders
			// are solid, not triggers.
			GameObject crate = Node("Crate", crates.transform, i * 2.5f);
			crate.tag = "Crate";
			crate.AddComponent<Renderer>();
			crate.AddComponent<SphereCollider>().radius = 1;
		}
		loop.checkPointPrefab = point;
		loop.cratesPrefab = crates;
		// Three crate places, 50 m apart along z, alternating at x = 15 and x = −15.
		loop.allCrates = new[] { Node("CratePlace", null, 15, 40), Node("CratePlace", null, -15, 90), Node("CratePlace", null, 15, 140) };
		loop.allCheckPoints = Node("CheckPoints", null).transform;
		loop.carZeroPos = Node("StartPosition", null).transform;
		loop.goldsSound = new AudioClip();
		loop.textures = new[] { new Texture2D(1, 1) { name = "car1" }, new Texture2D(1, 1) { name = "car2" } };
		loop.defaultTex = new Texture2D(1, 1) { name = "default" };
		Node("Skids", null);

		Transform hud = Node("HUD", null).transform;
		loop.collectText = Text("Checkpoints", hud, string.Empty);
		loop.scoreText = Text("Score", hud, string.Empty);
		loop.timeText = Text("Time", hud, string.Empty);
		loop.highScoreText = Text("HighScore", hud, string.Empty);
		loop.countDownText = Text("CountDown", hud, string.Empty).renderer;
		// The opponent's score is reported as "OpScore/Score", apart from "HUD/Score".
		loop.opScoreText = Text("Score", Panel("OpScore", hud, false).transform, string.Empty);

		GameObject gui = Node("GUICamera", null);
		loop.guiCam = gui.transform;
		loop.guiCamera = gui.AddComponent<Camera>();
		Transform main = Panel("MainMenu", gui.transform, false).transform;
		Transform over = Panel("OverMenu", gui.transform, false).transform;
		// The pause and game-over menus each have four buttons. The button with id "Scores" is
		// named HighScores.
		foreach (string id in new[] { "Continue", "Restart", "Scores", "Menu" }) Button(id, main, go, id == "Scores" ? "HighScores" : id);
		foreach (string id in new[] { "Replay", "Restart", "Scores", "Menu" }) Button(id, over, go, id == "Scores" ? "HighScores" : id);
		Transform left = Node("Left", gui.transform).transform, right = Node("Right", gui.transform).transform;
		foreach (string name in new[] { "Left", "Right" }) Panel(name, left, true);
		foreach (string name in new[] { "BrakePedal", "GasPedal" }) Panel(name, right, true);
		Text("Text", Panel("Winner", gui.transform, false).transform, string.Empty);
		Button("Pause", gui.transform, go);

		GameObject car = Node("Car", null);
		car.tag = "Player";
		car.AddComponent<Rigidbody>();
		CarScript carScript = car.AddComponent<CarScript>();
		carScript.engineSound = car.AddComponent<AudioSource>();
		carScript.motorSound = car.AddComponent<AudioSource>();
		carScript.brakeSound = car.AddComponent<AudioSource>();
		WheelCollider[] wheels = new WheelCollider[4];
		Transform[] spins = new Transform[4];
		string[] wheelNames = { "FrontLeft", "FrontRight", "RearLeft", "RearRight" };
		for (int i = 0; i < 4; i++)
		{
			// Even indices are on the left (x = −0.8) and odd ones on the right; the first two are
			// at the front (z = 1.2). For example, i = 3 gives RearRight at (0.8, 0, −1.2).
			wheels[i] = Node(wheelNames[i], car.transform, i % 2 == 0 ? -0.8f : 0.8f, i < 2 ? 1.2f : -1.2f).AddComponent<WheelCollider>();
			wheels[i].radius = 0.3f;
			// These spinning children are what the recorder turns, separate from the colliders.
			spins[i] = Node("Wheel", wheels[i].transform).transform;
		}
		carScript.FrontLeftWheel = wheels[0];
		carScript.FrontRightWheel = wheels[1];
		carScript.RearLeftWheel = wheels[2];
		carScript.RearRightWheel = wheels[3];
		carScript.model = Model(car.transform);
		carScript.leftDoor = carScript.model.FindChild("door1");
		carScript.rightDoor = carScript.model.FindChild("door2");
		carScript.steer = Node("steer", carScript.model).transform;
		carScript.stopLights = Panel("StopLights", car.transform, false);
		carScript.driftText = Text("Drift", car.transform, string.Empty);
		carScript.driftText.gameObject.SetActive(false);
		carScript.skidMark = Node("SkidMark", prefabs);
		car.AddComponent<PlayerControl>().carScript = carScript;
		GhostRace recorder = car.AddComponent<GhostRace>();
		// The player's car records. The Ghost and Replay objects below play back through their own
		// GhostRace.
		recorder.mode = GhostRace.Modes.RECORD;
		recorder.steering = new[] { wheels[0].transform };
		recorder.wheels = spins;
		recorder.model = carScript.model;
		recorder.carScript = carScript;
		// The car's transform is what its MultiplayerClient carries.
		car.AddComponent<MultiplayerClient>().objects.Add(new CarryInfo() { trans = car.transform });

		// Ghost, Replay and Remote are panels, so reports show them appear and disappear.
		GameObject ghost = Panel("Ghost", null, true);
		GhostRace player = ghost.AddComponent<GhostRace>();
		player.model = Model(ghost.transform);
		player.carScript = carScript;
		player.engine = ghost.AddComponent<AudioSource>();
		GameObject replay = Panel("Replay", null, true);
		replay.AddComponent<Rigidbody>();
		GhostRace replayer = replay.AddComponent<GhostRace>();
		replayer.model = Model(replay.transform);
		replayer.isReplay = true;
		foreach (GhostRace g in new[] { player, replayer })
		{
			// The playback cars get no steering or wheel transforms to turn.
			g.steering = new Transform[0];
			g.wheels = new Transform[0];
		}
		GameObject remote = Panel("Remote", null, true);
		Model(remote.transform);
		MultiplayerClient client = remote.AddComponent<MultiplayerClient>();
		// Mode 0 is the mode MultiplayerManager feeds with received "n" state.
		client.mode = 0;
		client.objects.Add(new CarryInfo() { trans = remote.transform });

		GameObject cam = Node("MainCamera", null);
		cam.tag = "MainCamera";
		loop.mainCam = cam.transform;
		loop.mainCamera = cam.AddComponent<Camera>();
		// The camera keeps behind the car each frame. Its Animator's triggers appear in reports.
		cam.AddComponent<SmoothFollow>().target = car.transform;
		cam.AddComponent<Animator>();
		loop.car = car.transform;
		loop.ghost = ghost.transform;
		loop.replay = replay.transform;
		loop.remote = remote.transform;
	}
}
