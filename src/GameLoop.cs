/*
 * Runs one race scene. It places the player car, a ghost car, a replay car and a remote opponent.
 * It spawns checkpoints from a level text resource a few at a time ahead of the player, counts
 * down, then scores checkpoints and the time left until the clock runs out or the finish
 * checkpoint is hit. Start branches on the static gameMode: SINGLE resets and counts down at once,
 * BEST first fetches record data from the score service, and MULTI waits for "ready"/"start"
 * messages through MultiplayerManager before resetting. Mouse, touch and key input is raycast
 * against GUI colliders and routed by tag to ItemClicked and PlayerControl. The static gameOver,
 * gameMode and currentLevel flags are shared across the scene, and finished races save a local
 * high score and push it to a leaderboard.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Text;
using System;
using System.Globalization;

public class GameLoop : MonoBehaviour 
{
	/// <summary>
	/// Set to the running instance at the start of Start.
	/// </summary>
	public static GameLoop me;

	public enum CameraModes
	{
		MENU,
		REPLAY,
		CAR
	}
	/// <summary>
	/// Chooses what Update does each frame: MENU refreshes the UI only in multiplayer, REPLAY
	/// orbits the camera, and CAR refreshes the UI.
	/// </summary>
	[HideInInspector] public CameraModes cameraMode;
	public static string scoreServiceUrl = "http://scores.service.example/Ghost.aspx";
	public static bool soundMode = true;
	public static int currentLevel = 1;
	/// <summary>
	/// True from Start until StartGame runs after the countdown; while set, checkpoint scoring and
	/// the throttled UI refresh are skipped.
	/// </summary>
	public static bool gameOver;
	public enum GameMode
	{
		SINGLE,
		BEST,
		MULTI
	}
	public static GameMode gameMode;

	public Transform mainCam;
	public Transform guiCam;
	public Camera mainCamera, guiCamera;
	public Transform car;
	public Transform ghost;
	public Transform replay;
	public Transform remote;
	public DropShadow shadow;
	public Transform carZeroPos;
	public GameObject checkPointPrefab;
	public GameObject cratesPrefab;
	public GameObject[] allCrates;
	public Transform allCheckPoints;
	public AudioClip goldsSound;
	public TextMesh collectText;
	public TextMesh scoreText;
	public TextMesh opScoreText;
	public TextMesh timeText;
	public TextMesh highScoreText;
	public Renderer countDownText;
	public Texture2D[] textures;
	public Texture2D defaultTex;
	/// <summary>
	/// Set by StartGame and cleared on the first finish, so the finish bonus is added once.
	/// </summary>
	public bool allowScore;
	private XmlDocument best;
	private RaycastHit hit;
	private PlayerControl controlScript;
	public float score, opscore;
	/// <summary>
	/// Checkpoint positions read from the level file; each entry's go is filled when that
	/// checkpoint is spawned.
	/// </summary>
	private List<CheckpointPlace> points = new List<CheckpointPlace>();
	/// <summary>
	/// -1 means no checkpoint reached yet; it only grows, so touching an older checkpoint again
	/// does not move the spawn window back.
	/// </summary>
	private int lastCheckIn = -1;
	/// <summary>
	/// gameDuration is the race clock in seconds: 60 at reset, plus 4 per bonus checkpoint.
	/// </summary>
	private int checkInCount, totalCheckCount, gameDuration;
	/// <summary>
	/// Lets the first ResetGame after Start skip the ad requests.
	/// </summary>
	private bool gameStarted, once = true;
	private float timeStarted, lastUIUpdate;
	private string levelId = string.Empty;
	/// <summary>
	/// opFinish is set when the opponent's "finish" message arrives and decides whether the winner
	/// screen shows now or waits.
	/// </summary>
	private bool finishChecked, ghostMode = true, opFinish;
	public enum ControlMode
	{
		BUTTONS,
		TILT = 3
	}
	public ControlMode controlMode;
	private MultiplayerManager mManager;
	private string[] boardIds;

	/// <summary>
	/// When the app goes to the background mid-race, the pause menu opens; time is frozen only
	/// outside MULTI.
	/// </summary>
	void OnApplicationPause(bool paused) 
	{
		if (paused && !gameOver)
		{
			guiCam.FindChild("MainMenu").gameObject.SetActive(true);
			if (gameMode != GameMode.MULTI)
			{
				Time.timeScale = 0;
			}
		}
	}
	
	void ShowLeaderBoard()
	{
		// boardIds is indexed by currentLevel - 1, so currentLevel must be between 1 and the array
		// length of 8.
		mManager.ShowLeaderBoard(boardIds[currentLevel - 1]);
	}

	// Use this for initialization
	void Start()
	{
		me = this;
		boardIds = new string[] {
		"LEADERBOARD_ID_1", 
		"LEADERBOARD_ID_2", 
		"LEADERBOARD_ID_3", 
		"LEADERBOARD_ID_4", 
		"LEADERBOARD_ID_5", 
		"LEADERBOARD_ID_6", 
		"LEADERBOARD_ID_7", 
		"LEADERBOARD_ID_8" };
		// The manager must exist before NewGame, because the MULTI path and ResetGame read its
		// userInfo and opponentInfo.
		mManager = MultiplayerManager.GetOrCreateInstance(this);
		gameOver = true;
		Application.targetFrameRate = 60;
		replay.gameObject.SetActive(false);
		ghost.gameObject.SetActive(false);
		remote.gameObject.SetActive(false);
		Screen.sleepTimeout = SleepTimeout.NeverSleep;
		controlScript = car.GetComponent<PlayerControl>();
		Time.timeScale = 0;
		UpdateGhostMode();
		UpdateSoundMode();
		UpdateControlMode();
		cameraMode = CameraModes.CAR;
		mainCam.GetComponent<SmoothFollow>().enabled = true;
		Time.timeScale = 1;
		// Preferences are loaded above so the ghost, sound and control settings apply before the
		// first reset.
		NewGame();
	}

	/// <summary>
	/// Starts a race by game mode; BEST and MULTI reach ResetGame and the countdown only later,
	/// after the download or the "start" message.
	/// </summary>
	void NewGame()
	{
		if (gameMode == GameMode.SINGLE)
		{
			ResetGame(currentLevel);
			StartCoroutine(CountDownToZero());
		}
		else if (gameMode == GameMode.BEST)
		{
			StartCoroutine(LoadLevelData(currentLevel));
		}
		else if (gameMode == GameMode.MULTI)
		{
			// Places the cars by their order: order 1 gives (1 - 1.5) * 2 = -1 and order 2 gives
			// +1, so the two cars sit 2 units apart along the forward axis on either side of
			// carZeroPos.
			car.position = carZeroPos.position + ((gameMode == GameMode.MULTI) ? ((mManager.userInfo.order - 1.5f) * 2) : 0) * Vector3.forward;
			remote.position = carZeroPos.position + ((gameMode == GameMode.MULTI) ? ((mManager.opponentInfo.order - 1.5f) * 2) : 0) * Vector3.forward;
			remote.gameObject.SetActive(true);
			if (mManager.opponentInfo != null)
			{
				// The opponent photo loads into the ghost's Photo renderer; PlayerPhotoLoaded then
				// copies its texture onto the remote car.
				mManager.GetWWWPhoto(mManager.opponentInfo.photoUrl, ghost.FindChild("Photo").renderer, "PlayerPhotoLoaded");
			}

			if (mManager.userInfo != null)
			{
				mManager.GetWWWPhoto(mManager.userInfo.photoUrl, car.FindChild("Photo").renderer, "MyPhotoLoaded");
			}
			opScoreText.transform.parent.gameObject.SetActive(true);
			// Car skins are picked from textures by order - 1, so order 1 uses the first texture.
			car.FindChild("model").renderer.material.mainTexture = textures[(mManager.userInfo.order - 1)];
			car.FindChild("model").FindChild("door1").renderer.material.mainTexture = textures[(mManager.userInfo.order - 1)];
			car.FindChild("model").FindChild("door2").renderer.material.mainTexture = textures[(mManager.userInfo.order - 1)];
			remote.FindChild("model").renderer.material.mainTexture = textures[(mManager.opponentInfo.order - 1)];
			remote.FindChild("model").FindChild("door1").renderer.material.mainTexture = textures[(mManager.opponentInfo.order - 1)];
			remote.FindChild("model").FindChild("door2").renderer.material.mainTexture = textures[(mManager.opponentInfo.order - 1)];

			// The peer answers "ready" with "start", and MessageReceived then resets and starts
			// the countdown on this side.
			if (mManager.IsAuthenticated() && mManager.IsInRoom())
			{
				mManager.SendMessageToAll("ready", string.Empty, false);
			}
			else
			{
				// either not authenticated or room is left
				Time.timeScale = 1f;
				Application.LoadLevelAsync("Menu");
			}
			// In multiplayer, Restart and both HighScores buttons are dimmed to half alpha, and
			// Replay in the over menu too; their Click components are turned off.
			guiCam.FindChild("MainMenu").FindChild("Restart").renderer.material.color = new Color(1, 1, 1, 0.5f);
			guiCam.FindChild("MainMenu").FindChild("Restart").GetComponent<Click>().enabled = false;
			guiCam.FindChild("MainMenu").FindChild("HighScores").renderer.material.color = new Color(1, 1, 1, 0.5f);
			guiCam.FindChild("MainMenu").FindChild("HighScores").GetComponent<Click>().enabled = false;
			guiCam.FindChild("OverMenu").FindChild("Replay").renderer.material.color = new Color(1, 1, 1, 0.5f);
			guiCam.FindChild("OverMenu").FindChild("Replay").GetComponent<Click>().enabled = false;
			guiCam.FindChild("OverMenu").FindChild("HighScores").renderer.material.color = new Color(1, 1, 1, 0.5f);
			guiCam.FindChild("OverMenu").FindChild("HighScores").GetComponent<Click>().enabled = false;
		}
	}

	/// <summary>
	/// Ghost preference defaults to on (1). The ghost is shown in BEST whatever the preference is,
	/// and never in MULTI.
	/// </summary>
	void UpdateGhostMode()
	{
		ghostMode = PlayerPrefs.GetInt("GhostMode", 1) == 1;
		if ((ghostMode || (gameMode == GameMode.BEST)) && (gameMode != GameMode.MULTI))
		{
			ghost.gameObject.SetActive(true);
		}
		else ghost.gameObject.SetActive(false);
	}

	void UpdateSoundMode()
	{
		soundMode = PlayerPrefs.GetInt("SoundMode", 1) == 1;
	}

	void UpdateControlMode()
	{
		// The stored default 1 means BUTTONS; any other stored value gives TILT.
		int mode = PlayerPrefs.GetInt("ControlMode", 1);
		if (mode == 1) controlMode = ControlMode.BUTTONS;
		else controlMode = ControlMode.TILT;
	}

	/// <summary>
	/// Handles a GUI Click by id as a press.
	/// </summary>
	void Clicked(string id)
	{
		ItemClicked(id, true);
	}
	
	/// <summary>
	/// Acts only on press events (down true); held touches and a held mouse button arrive with down
	/// false and only steer the car through PlayerControl.
	/// </summary>
	public void ItemClicked(string item, bool down)
	{
		if (down)
		{
			switch (item)
			{
			case "Pause":
				// Pause during a replay ends it and goes back to the over menu with the real car
				// and follow camera.
				if (cameraMode == CameraModes.REPLAY)
				{
					GameOverMenu(true);
					replay.gameObject.SetActive(false);
					car.gameObject.SetActive(true);
					mainCam.GetComponent<SmoothFollow>().enabled = true;
					cameraMode = CameraModes.CAR;
				}
				else if (!gameOver)
				{
					guiCam.FindChild("MainMenu").gameObject.SetActive(true);
					cameraMode = CameraModes.MENU;
					mainCam.GetComponent<Animator>().enabled = false;
					mainCam.GetComponent<SmoothFollow>().enabled = false;
					if (gameMode != GameMode.MULTI)
					{
						Time.timeScale = 0;
					}
				}
				break;
			case "Menu":
				cameraMode = CameraModes.MENU;
				if (gameMode == GameMode.MULTI)
				{
					mManager.LeaveRoom();
				}
				// Time.timeScale is global and stays in force across scene loads, so it is set
				// back to 1 before loading the menu.
				Time.timeScale = 1;
				Application.LoadLevelAsync("Menu");
				StopAllCoroutines();

				break;
			case "Continue":
				// Does nothing during the countdown or after game over, because gameStarted is
				// only true between StartGame and game over.
				if (gameStarted)
				{
					cameraMode = CameraModes.CAR;
					mainCam.GetComponent<SmoothFollow>().enabled = true;
					Time.timeScale = 1;
					guiCam.FindChild("MainMenu").gameObject.SetActive(false);
				}
				break;
			// Hides the real car and ghost, plays back the recording on the replay car, and
			// respawns checkpoints so the replay car can trigger them; CheckIn leaves counts and
			// clock alone in REPLAY.
			case "Replay":
				cameraMode = CameraModes.REPLAY;
				countDownText.enabled = false;
				mainCam.GetComponent<SmoothFollow>().enabled = false;
				ShowHideControls(false);
				guiCam.FindChild("OverMenu").gameObject.SetActive(false);
				Time.timeScale = 1;
				gameStarted = false;
				replay.gameObject.SetActive(true);
				car.gameObject.SetActive(false);
				ghost.gameObject.SetActive(false);
				replay.SendMessage("RecordOrPlay", string.Empty, SendMessageOptions.DontRequireReceiver);
				LocateCheckpoints();
				break;
			case "Restart":
				cameraMode = CameraModes.CAR;
				mainCam.GetComponent<SmoothFollow>().enabled = true;
				guiCam.FindChild("MainMenu").gameObject.SetActive(false);
				Time.timeScale = 1;
				// NewGame resets from scratch, so a restart follows the same mode path as the
				// first start.
				NewGame();
				break;
			case "Scores":
				ShowLeaderBoard();
				break;
			}
		}
	}

	// Update is called once per frame
	void Update()
	{
		if (cameraMode == CameraModes.MENU)
		{
			if (gameMode == GameMode.MULTI)
			{
				UpdateUI(false);
			}
		}
		else if (cameraMode == CameraModes.REPLAY)
		{
			Vector3 pos;
			if (gameMode == GameMode.MULTI)
			{
				// Orbits the camera at radius 6 around the target, with height 2.5 ± 2.4 (0.1 to
				// 4.9); the Slerp factors ease position and aim toward it.
				pos = new Vector3(remote.position.x + 6f * Mathf.Sin(Time.time), 
				                  2.5f + 2.4f * Mathf.Cos(Time.time * 0.374f) * Mathf.Sin(Time.time * 0.674f), 
				                  remote.position.z + 6f * Mathf.Cos(Time.time));
				mainCam.position = Vector3.Slerp(mainCam.position, pos, Time.deltaTime * 1f);
				mainCam.rotation = Quaternion.Slerp(mainCam.rotation, Quaternion.LookRotation(remote.position - mainCam.position), Time.deltaTime * 4f);
			}
			else
			{
				pos = new Vector3(replay.position.x + 6f * Mathf.Sin(Time.time), 
				                  2.5f + 2.4f * Mathf.Cos(Time.time * 0.374f) * Mathf.Sin(Time.time * 0.674f), 
				                  replay.position.z + 6f * Mathf.Cos(Time.time));
				mainCam.position = Vector3.Slerp(mainCam.position, pos, Time.deltaTime * 1f);
				mainCam.rotation = Quaternion.Slerp(mainCam.rotation, Quaternion.LookRotation(replay.position - mainCam.position), Time.deltaTime * 4f);
			}
		}
		else
		{
			UpdateUI(false);
		}
		// Input is read in every camera mode, so Escape and the menu buttons work in replays and
		// menus too.
		CheckUserInput();
	}

	/// <summary>
	/// Called when the replay finishes; Pause in REPLAY mode brings back the over menu, then the
	/// ghost follows the saved preference.
	/// </summary>
	public void PlaybackOver()
	{
		ItemClicked("Pause", true);
		ghost.gameObject.SetActive(ghostMode);
	}

	void CheckUserInput()
	{
		// The mouse is read only when there are no touches, so a touch device does not handle the
		// same press twice.
		if (Input.touchCount == 0)
		{
			if (Input.GetMouseButton(0) || Input.GetMouseButtonDown(0))
			{
				string item = GetClickCollider(Input.mousePosition);
				// GetMouseButton holds control every frame, while GetMouseButtonDown marks the
				// single press frame that menu actions need.
				ItemClicked(item, Input.GetMouseButtonDown(0));
				controlScript.ExternalControl(item);
			}
		}
		else
		{
			foreach (Touch touch in Input.touches)
			{
					string item = GetClickCollider(touch.position);
					ItemClicked(item, touch.phase == TouchPhase.Began);
					controlScript.ExternalControl(item);
			}
		}
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			// A time scale of 0 means the game is paused, so Escape resumes it; otherwise Escape
			// pauses.
			if (Time.timeScale == 0) ItemClicked("Continue", true);
			else ItemClicked("Pause", true);
		}
		
		if (Input.GetKey(KeyCode.LeftArrow))
		{
			controlScript.ExternalControl("Left");
		}
		if (Input.GetKey(KeyCode.RightArrow))
		{
			controlScript.ExternalControl("Right");
		}
		if (Input.GetKey(KeyCode.UpArrow))
		{
			controlScript.ExternalControl("Gas");
		}
		if (Input.GetKey(KeyCode.DownArrow))
		{
			controlScript.ExternalControl("Brake");
		}
		if (controlMode == ControlMode.TILT)
		{
			// Tilt steering: acceleration x of 0.5 gives 0.75, and 1.2 gives 1.8, clamped to 1.5.
			controlScript.carScript.horizontal = Mathf.Clamp(Input.acceleration.x * 1.5f, -1.5f, 1.5f);
		}
	}

	/// <summary>
	/// Handles a checkpoint hit. In REPLAY the count, score and clock are not changed, but the
	/// spawn window still moves and the bonus sound still plays. The finish score is 10 per
	/// checkpoint plus 10 per second left, truncated: 12 checkpoints and 23.6 s left give 120 + 236
	/// = 356.
	/// </summary>
	public void CheckIn(int checkPoint, bool hasBonus, bool isFinish)
	{
		bool isReplay = (cameraMode == CameraModes.REPLAY);
		if (!isReplay)
		{
			checkInCount++;
			if (!gameOver && allowScore) score += 10;
		}
		if (checkPoint > lastCheckIn)
		{
			lastCheckIn = checkPoint;
			EnableDisablePoints(checkPoint + 1);
		}
		if (hasBonus)
		{
			if (!isReplay)
			{
				gameDuration += 4;
			}
			if (soundMode) AudioSource.PlayClipAtPoint(goldsSound, Vector3.zero);
		}
		if (!gameOver && allowScore && isFinish) 
		{
			// In MULTI, REPLAY is the orbit camera used while waiting for the opponent, so a
			// finish hit in that mode still counts.
			if (!isReplay || (gameMode == GameMode.MULTI))
			{
				float secondsLeft = Mathf.Max(0, gameDuration - (Time.time - timeStarted));
				// finishChecked keeps the time bonus from being added twice.
				if (!finishChecked) score = (int)(score + (secondsLeft * 10f));
				finishChecked = true;
				allowScore = false;
				UpdateUI(true);
				if (gameMode == GameMode.MULTI)
				{
					gameOver = true;
					// If the opponent has already finished, the winner is shown now; otherwise the
					// camera orbits until their "finish" message arrives.
					if (opFinish)
					{
						StartCoroutine(ShowWinner());
					}
					else
					{
						cameraMode = CameraModes.REPLAY;
						mainCam.GetComponent<SmoothFollow>().enabled = false;
					}
					// Sent with the invariant culture so the receiver's invariant float.Parse
					// reads the same value.
					mManager.SendMessageToAll("finish", score.ToString(CultureInfo.InvariantCulture), false);
				}
				else
				{
					gameOver = true;
					StartCoroutine(ShowDelayedOverMenu(2f, true));
				}
			}
		}
	}

	/// <summary>
	/// Sets gameOver at once, so scoring stops during the delay before the menu appears.
	/// </summary>
	IEnumerator ShowDelayedOverMenu(float delay, bool isOver)
	{
		gameOver = isOver;
		yield return new WaitForSeconds(delay);
		GameOverMenu(isOver);
	}

	/// <summary>
	/// Keeps a sliding window of live checkpoints. Points before checkPoint - 4 get "Missed", and
	/// points checkPoint through checkPoint + 4 are spawned if they are not yet. For checkPoint 7,
	/// indices 0 to 2 are missed and 7 to 11 are spawned.
	/// </summary>
	void EnableDisablePoints(int checkPoint)
	{
		for (int i = 0; i < Mathf.Max(0, checkPoint - 4); i++)
		{
			CheckpointPlace testPoint = points[i];
			if (testPoint.go)
			{
				testPoint.go.SendMessage("Missed");
			}
		}

		for (int i = checkPoint; i < Mathf.Min(points.Count, checkPoint + 5); i++)
		{
			CheckpointPlace testPoint = points[i];
			if (!testPoint.go)
			{
				GameObject go = (GameObject)Instantiate(checkPointPrefab, testPoint.pos, Quaternion.identity);
				go.transform.parent = allCheckPoints;
				testPoint.go = go;
				Checkpoint check = go.GetComponent<Checkpoint>();
				check.id = i;
				// Bonus checkpoints are indices 9, 24, 39 and so on, every 15th from 9.
				check.timeBonus = (i % 15) == 9;
				if (check.timeBonus) check.renderer.material.SetColor("_TintColor", new Color(0, 1, 0, 0.3f));
				// The last point is the finish; its red tint is applied after the bonus tint, so
				// it wins if both apply.
				check.finish = (i == points.Count - 1);
				if (check.finish) check.renderer.material.SetColor("_TintColor", new Color(1, 0, 0, 1));
				// Counts spawned checkpoints only, so the "x of y" total grows as the window
				// advances.
				if (cameraMode != CameraModes.REPLAY) totalCheckCount++;
			}
		}
	}

	/// <summary>
	/// Loads resource Levels/Level&lt;n&gt;, one "x,z" pair per line, with y fixed at 0.05. Parsing
	/// is invariant-culture, so a dot is the decimal mark. Empty lines are skipped, and a line with
	/// no comma throws.
	/// </summary>
	void ReadLevelData(int level)
	{
		lastCheckIn = -1;
		string[] lines = ((TextAsset)Resources.Load("Levels/Level" + level)).ToString().Trim().Split('\n');
		points.Clear();
		for (int i = 0; i < lines.Length; i++)
		{
			CheckpointPlace check = new CheckpointPlace();
			if (lines[i].Length > 0)
			{
				string[] tokens = lines[i].Trim().Split(',');
				check.pos = new Vector3(float.Parse(tokens[0], CultureInfo.InvariantCulture), 0.05f, float.Parse(tokens[1], CultureInfo.InvariantCulture));
				points.Add(check);
			}
		}
	}

	void UpdateUI(bool force)
	{
		// Whole seconds left, truncated toward zero, never below 0.
		int timeLeft = Mathf.Max(0, gameDuration - (int)(Time.time - timeStarted));
		// Refreshes the text at most every 0.5 s while racing; force bypasses the throttle and the
		// gameOver check.
		if ((Time.time > (lastUIUpdate + 0.5f) && (!gameOver)) || force)
		{
			lastUIUpdate = Time.time;
			// 75 seconds shows as "01:15".
			timeText.text = string.Format("{0:D2}:{1:D2}",
			                              timeLeft / 60, timeLeft % 60);
			collectText.text = checkInCount + " of " + totalCheckCount;
			scoreText.text = string.Format("{0:N0}", (int)score);
		}
		// Running out of time ends the race like a finish, but without the time bonus and without
		// finishChecked, so GameOverMenu neither saves nor pushes the score.
		if ((gameStarted) && (timeLeft <= 0) && (!gameOver))
		{
			timeText.text = "0:00";
			if (gameMode == GameMode.MULTI)
			{
				gameOver = true;
				if (opFinish)
				{
					StartCoroutine(ShowWinner());
				}
				else
				{
					cameraMode = CameraModes.REPLAY;
					mainCam.GetComponent<SmoothFollow>().enabled = false;
				}
				mManager.SendMessageToAll("finish", score.ToString(CultureInfo.InvariantCulture), false);
			}
			else
			{
				gameOver = true;
				StartCoroutine(ShowDelayedOverMenu(2f, true));
			}
		}
	}

	public void UpdateOpScore(float scr)
	{
		opscore = scr;
		opScoreText.text = string.Format("{0:N0}", (int)scr);
	}

	void ShowHideControls(bool show)
	{
		// Steering buttons show only in BUTTONS mode; the pedals show whenever controls are shown.
		guiCam.FindChild("Left").FindChild("Left").gameObject.SetActive(show && (controlMode == ControlMode.BUTTONS));
		guiCam.FindChild("Left").FindChild("Right").gameObject.SetActive(show && (controlMode == ControlMode.BUTTONS));
		guiCam.FindChild("Right").FindChild("BrakePedal").gameObject.SetActive(show);
		guiCam.FindChild("Right").FindChild("GasPedal").gameObject.SetActive(show);
	}

	/// <summary>
	/// Switches between racing and game over. ResetGame calls it with false to hide the over menu
	/// and show the controls.
	/// </summary>
	void GameOverMenu(bool isOver)
	{
		if (isOver && (gameMode != GameMode.MULTI))
		{
			AdsManager.RequestBannerAd();
			AdsManager.RequestInterstitialAd();
		}
		gameOver = isOver;
		gameStarted = !isOver;
		if (isOver)
		{
			guiCam.FindChild("MainMenu").gameObject.SetActive(false);
		}
		ShowHideControls(!isOver);
		guiCam.FindChild("OverMenu").gameObject.SetActive(isOver);
		// Sends Save with false on each call, and again with true when a new high score is set.
		car.SendMessage("Save", false, SendMessageOptions.DontRequireReceiver);
		// Only a race that reached the finish updates the stored high score and the leaderboard.
		if (isOver && finishChecked)
		{
			UpdateUI(true);
			int highScore = PlayerPrefs.GetInt("HighScore" + currentLevel, 0);
			if (score > highScore)
			{
				PlayerPrefs.SetInt("HighScore" + currentLevel, (int)score);
				car.SendMessage("Save", true, SendMessageOptions.DontRequireReceiver);
				SetHighScore(true);
			}
			mManager.PushScore((long)score, boardIds[currentLevel - 1]);
		}
	}

	/// <summary>
	/// BEST mode: asks for the record holder, downloads that drive's data only if it is not cached,
	/// then counts down; any failure, or an empty record list, returns to the menu.
	/// </summary>
	IEnumerator LoadLevelData(int level)
	{
		ResetGame(currentLevel);
		countDownText.enabled = true;
		countDownText.GetComponent<TextMesh>().characterSize = 0.1f;
		countDownText.GetComponent<TextMesh>().text = "Getting Ghost Data...";
		// The query is zipped, URL-escaped and posted as the h field.
		byte[] postBytes = Encoding.UTF8.GetBytes("h=" + WWW.EscapeURL(Zipper.ZipString("c=GetMaxRecord&g=midnightdrift&l=" + level)));
		string oldId = PlayerPrefs.GetString("LastGhostId" + currentLevel, string.Empty);
		// The cache file name joins the last ghost id and the level number.
		string fileName = Path.Combine(Application.persistentDataPath, "GameRecord" + oldId + currentLevel + ".gd");
		WWW www = new WWW(scoreServiceUrl, postBytes);
		bool getIt = true;
		bool loaded = false;
		yield return www;
		if (www.error == null)
		{
			string decodeString = Zipper.UnzipString(www.text);
			XmlDocument dox = new XmlDocument();
			dox.XmlResolver = null;
			dox.LoadXml(decodeString);
			if (dox.DocumentElement.ChildNodes.Count > 0)
			{
				best = dox;
				string newId = dox.DocumentElement.ChildNodes[0].SelectSingleNode("id").InnerText;
				levelId = newId;
				// Downloads again only when the record id changed or the cached file is missing.
				getIt = (oldId != newId) || (!File.Exists(fileName));
				loaded = true;
			}
		}
		if (loaded)
		{
			if (getIt)
			{
				postBytes = Encoding.UTF8.GetBytes("h=" + WWW.EscapeURL(Zipper.ZipString("c=GetLevelData&g=midnightdrift&l=" + level)));
				www = new WWW(scoreServiceUrl, postBytes);
				yield return www;
				if (www.error == null)
				{
					string decodeString = Zipper.UnzipString(www.text);
					XmlDocument dox = new XmlDocument();
					dox.XmlResolver = null;
					dox.LoadXml(decodeString);
					if (dox.DocumentElement.ChildNodes.Count > 0)
					{
						string data = dox.DocumentElement.ChildNodes[0].SelectSingleNode("dat").InnerText;
						string newId = dox.DocumentElement.ChildNodes[0].SelectSingleNode("id").InnerText;
						oldId = newId;
						string newFileName = Path.Combine(Application.persistentDataPath, "GameRecord" + newId + currentLevel + ".gd");
						// The data is stored zipped under the new id, and the id is saved so the
						// next run finds it.
						File.WriteAllText(newFileName, Zipper.ZipString(data));
						PlayerPrefs.SetString("LastGhostId" + currentLevel, newId);
						// The old cache file is deleted unless it has the same name or is the
						// id-less default file name.
						if ((newFileName != fileName) && File.Exists(fileName) && (fileName != Path.Combine(Application.persistentDataPath, "GameRecord" + currentLevel + ".gd"))) File.Delete(fileName);
					}
				}
				www.Dispose();
				www = null;
			}
			SetHighScore(false);
			StartCoroutine(CountDownToZero());
		}
		else
		{
			countDownText.GetComponent<TextMesh>().color = Color.red;
			countDownText.GetComponent<TextMesh>().text = "Connection Failed!";
			yield return new WaitForSeconds(3f);
			cameraMode = CameraModes.MENU;
			Time.timeScale = 1;
			Application.LoadLevelAsync("Menu");
		}
	}

	/// <summary>
	/// Four 0.5 s steps, 2 s in all. WaitForSeconds runs on scaled time, so the countdown stalls
	/// while timeScale is 0.
	/// </summary>
	IEnumerator CountDownToZero()
	{
		countDownText.enabled = true;
		countDownText.GetComponent<TextMesh>().characterSize = 0.35f;
		countDownText.GetComponent<TextMesh>().text = "3";
		yield return new WaitForSeconds(0.5f);
		countDownText.GetComponent<TextMesh>().text = "2";
		yield return new WaitForSeconds(0.5f);
		countDownText.GetComponent<TextMesh>().text = "1";
		yield return new WaitForSeconds(0.5f);
		countDownText.GetComponent<TextMesh>().text = "GO";
		yield return new WaitForSeconds(0.5f);
		countDownText.enabled = false;
		StartGame();
	}

	/// <summary>
	/// Shows the higher scorer's photo, or defaultTex and "DEUCE" on a tie, for 4 s after a 2 s
	/// wait, then leaves for the menu.
	/// </summary>
	IEnumerator ShowWinner()
	{
		gameOver = true;
		if (score > opscore)
		{
			guiCam.FindChild("Winner").renderer.material.mainTexture = car.FindChild("Photo").renderer.material.mainTexture;
			guiCam.FindChild("Winner").FindChild("Text").GetComponent<TextMesh>().text = "WINNER";
		}
		else if (score < opscore)
		{
			guiCam.FindChild("Winner").renderer.material.mainTexture = remote.FindChild("Photo").renderer.material.mainTexture;
			guiCam.FindChild("Winner").FindChild("Text").GetComponent<TextMesh>().text = "WINNER";
		}
		else
		{
			guiCam.FindChild("Winner").renderer.material.mainTexture = defaultTex;
			guiCam.FindChild("Winner").FindChild("Text").GetComponent<TextMesh>().text = "DEUCE";
		}
		ShowHideControls(false);
		guiCam.FindChild("MainMenu").gameObject.SetActive(false);
		yield return new WaitForSeconds(2f);
		guiCam.FindChild("Winner").gameObject.SetActive(true);
		yield return new WaitForSeconds(4f);
		guiCam.FindChild("Winner").gameObject.SetActive(false);
		ItemClicked("Menu", true);
	}

	/// <summary>
	/// Reads the current record and posts this one only if its score is equal or higher, or if no
	/// record exists. A failed first request leaves postIt false, so nothing is posted.
	/// </summary>
	IEnumerator PostBestScore(int score, int level, string name, string uid, string data)
	{
		byte[] postBytes = Encoding.UTF8.GetBytes("h=" + WWW.EscapeURL(Zipper.ZipString("c=GetMaxRecord&g=midnightdrift&l=" + level)));
		WWW www = new WWW(scoreServiceUrl, postBytes);
		bool postIt = false;
		yield return www;
		if (www.error == null)
		{
			string decodeString = Zipper.UnzipString(www.text);
			XmlDocument dox = new XmlDocument();
			dox.XmlResolver = null;
			dox.LoadXml(decodeString);
			if (dox.DocumentElement.ChildNodes.Count > 0)
			{
				int oldScore = int.Parse(dox.DocumentElement.ChildNodes[0].SelectSingleNode("scr").InnerText);
				postIt = (score >= oldScore);
			}
			else
			{
				postIt = true;
			}
		}
		www.Dispose();
		www = null;
		if (postIt)
		{
			// The fields are joined into the query before zipping, with no escaping of their own.
			postBytes = Encoding.UTF8.GetBytes("h=" + WWW.EscapeURL(Zipper.ZipString("c=SetMaxRecord&g=midnightdrift&l=" + level +
				"&s=" + score +
				"&n=" + name +
				"&u=" + uid +
				"&d=" + data)));
			www = new WWW(scoreServiceUrl, postBytes);
			yield return www;
			www.Dispose();
			www = null;
		}
	}

	/// <summary>
	/// Fills the high-score label by mode: the local PlayerPrefs best in SINGLE, the record
	/// holder's name and score in BEST, and blank in MULTI.
	/// </summary>
	void SetHighScore(bool newOne)
	{
		if (gameMode == GameMode.SINGLE)
		{
			if (newOne)
			{
				highScoreText.text = "New High Score: " + string.Format("{0:N0}", PlayerPrefs.GetInt("HighScore" + currentLevel, 0));
				highScoreText.renderer.material.color = new Color(0, 1, 0, 0.75f);
			}
			else
			{
				highScoreText.text = "High Score: " + string.Format("{0:N0}", PlayerPrefs.GetInt("HighScore" + currentLevel, 0));  
				highScoreText.renderer.material.color = new Color(1, 1, 1, 0.75f);
			}
		} 
		else if (gameMode == GameMode.BEST)
		{
			if (best != null)
			{
				XmlNode result = best.DocumentElement.ChildNodes[0];
				string nme = result.SelectSingleNode("nme").InnerText;
				// The record holder's name is cut to 20 characters.
				highScoreText.text = nme.Substring(0, Mathf.Min(20, nme.Length)) + ": " + string.Format("{0:N0}", int.Parse(result.SelectSingleNode("scr").InnerText));
				highScoreText.renderer.material.color = new Color(1, 1, 1, 0.75f);
				// Fetches user info for the record holder's uid; UserInfoReceived then loads their
				// photo.
				mManager.GetWWWUserInfo(result.SelectSingleNode("uid").InnerText, ghost.FindChild("Photo").renderer, "UserInfoReceived");
			}
		}
		else if (gameMode == GameMode.MULTI)
		{
			highScoreText.text = string.Empty;
		}
	}

	/// <summary>
	/// Removes the spawned checkpoints, rebuilds every crate group from the prefab, reloads the
	/// level points and spawns the first window, indices 0 to 4.
	/// </summary>
	void LocateCheckpoints()
	{
		for (int i = 0; i < allCheckPoints.childCount; i++)
		{
			Destroy(allCheckPoints.GetChild(i).gameObject);
		}
		for (int i = 0; i < allCrates.Length; i++)
		{
			for (int j = 0; j < allCrates[i].transform.childCount; j++)
			{
				Destroy(allCrates[i].transform.GetChild(j).gameObject);
			}
			
			GameObject go = (GameObject)Instantiate(cratesPrefab, allCrates[i].transform.position, allCrates[i].transform.rotation);
			go.transform.parent = allCrates[i].transform;
		}
		points.Clear();
		ReadLevelData(currentLevel);
		EnableDisablePoints(0);
	}

	/// <summary>
	/// Order matters: lastCheckIn is reset before LocateCheckpoints. GameOverMenu(false) sets
	/// gameStarted true and gameOver false, so the next two lines set them back to the waiting
	/// state that holds until StartGame.
	/// </summary>
	void ResetGame(int levelNo)
	{
		if (gameMode != GameMode.MULTI && !once)
		{
			AdsManager.RequestBannerAd();
			AdsManager.RequestInterstitialAd();
		}
		once = false;
		SetHighScore(false);
		lastCheckIn = -1;
		checkInCount = 0;
		finishChecked = false;
		opFinish = false;
		totalCheckCount = 0;
		gameDuration = 60;
		score = 0;
		timeStarted = Time.time;
		cameraMode = CameraModes.CAR;
		mainCam.GetComponent<SmoothFollow>().enabled = true;
		guiCam.FindChild("Winner").gameObject.SetActive(false);
		car.position = carZeroPos.position + ((gameMode == GameMode.MULTI) ? ((mManager.userInfo.order - 1.5f) * 2) : 0) * Vector3.forward;
		car.rotation = carZeroPos.rotation;
		car.gameObject.SetActive(false);
		remote.position = carZeroPos.position + ((gameMode == GameMode.MULTI) ? ((mManager.opponentInfo.order - 1.5f) * 2) : 0) * Vector3.forward;
		remote.rotation = carZeroPos.rotation;
		replay.gameObject.SetActive(false);
		ghost.position = carZeroPos.position;
		ghost.rotation = carZeroPos.rotation;
		ghost.gameObject.SetActive(false);
		car.gameObject.SetActive(true);
		LocateCheckpoints();

		GameOverMenu(false);
		gameStarted = false;
		gameOver = true;
		car.SendMessage("Ignition", SendMessageOptions.DontRequireReceiver);
		UpdateUI(true);
		UpdateOpScore(0);
	}

	/// <summary>
	/// timeStarted is reset here so the countdown is not charged against the race clock.
	/// </summary>
	void StartGame()
	{
		gameStarted = true;
		gameOver = false;
		allowScore = true;
		timeStarted = Time.time;
		if (gameMode != GameMode.MULTI)
		{
			ghost.gameObject.SetActive(ghostMode);
			// Ghost and car get levelId, which only LoadLevelData sets; otherwise it keeps its
			// last value, empty at first.
			ghost.SendMessage("RecordOrPlay", levelId, SendMessageOptions.DontRequireReceiver);
			car.SendMessage("RecordOrPlay", levelId, SendMessageOptions.DontRequireReceiver);
		}
	}

	/// <summary>
	/// Raycasts from the GUI camera up to 100 units against layers 5 and 13 and returns the hit
	/// collider's tag, or null if nothing is hit.
	/// </summary>
	private string GetClickCollider(Vector2 position)
	{
		string result = null;
		if (Physics.Raycast(guiCamera.ScreenPointToRay(position), out hit, 100f, (1 << 5) | (1 << 13)))
		{
			result = hit.collider.tag;
		}
		return result;
	}

	/// <summary>
	/// The incomingParameter here is the renderer passed to GetWWWUserInfo in SetHighScore.
	/// </summary>
	public void UserInfoReceived(InfoParameters info)
	{
		mManager.GetWWWPhoto(info.userInfo.photoUrl, (Renderer)info.incomingParameter, "PlayerPhotoLoaded");
	}

	/// <summary>
	/// Shows the loaded photo and copies its texture onto the remote car's Photo renderer.
	/// </summary>
	public void PlayerPhotoLoaded(Renderer photo)
	{
		photo.enabled = true;
		remote.FindChild("Photo").renderer.material.mainTexture = photo.material.mainTexture;
		remote.FindChild("Photo").renderer.enabled = true;
	}

	public void MyPhotoLoaded(Renderer photo)
	{
	}
	
	/// <summary>
	/// Runs after the leaderboard post, whatever the result, and then tries to store this drive as
	/// the best record with its recorded drive data.
	/// </summary>
	public void ScorePostDone(bool success)
	{
		// record is posted
		StartCoroutine(PostBestScore((int)score, currentLevel, mManager.userInfo.displayName, 
		                             mManager.userInfo.userId, car.GetComponent<GhostRace>().GetDriveData()));
	}

	public void NeedSignIn()
	{
		countDownText.enabled = true;
		countDownText.GetComponent<TextMesh>().characterSize = 0.1f;
		countDownText.GetComponent<TextMesh>().text = "You need to sign in to post games.";
	}

	/// <summary>
	/// Leaves for the menu with time unfrozen when the multiplayer room closes.
	/// </summary>
	public void RoomLeft()
	{
		Time.timeScale = 1f;
		Application.LoadLevelAsync("Menu");
	}

	/// <summary>
	/// The root element name is the message type. "ready" is answered with "start", carrying
	/// lastMessageId. "start" sets maxMessageId from that body, then resets and counts down.
	/// "finish" stores the opponent score and, if this player is already done, shows the winner.
	/// </summary>
	public void MessageReceived(XmlDocument dox)
	{
		switch (dox.DocumentElement.Name)
		{
		case "ready":
			// sending back reply
			mManager.SendMessageToAll("start", mManager.lastMessageId.ToString(), true);
		break;
		case "start":
			// setting up first message
			mManager.maxMessageId = int.Parse(dox.DocumentElement.InnerText);
			ResetGame(currentLevel);
			StartCoroutine(CountDownToZero());
		break;
		case "finish":
			opFinish = true;
			UpdateOpScore(float.Parse(dox.InnerText, CultureInfo.InvariantCulture));
			if (gameOver)
			{
				StartCoroutine(ShowWinner());
				cameraMode = CameraModes.CAR;
				mainCam.GetComponent<SmoothFollow>().enabled = true;
			}
		break;
		}
	}
}
