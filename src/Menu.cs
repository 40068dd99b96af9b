/*
 * Drives the main menu. Start applies saved settings to the option check textures, may start a
 * sign-in, fetches the online record table and prepares ads. Button ids and the Escape key both
 * pass through Clicked, and backCommand holds the id that Escape replays, updated as screens open
 * and close. Level cards show either server records or local high scores, depending on the chosen
 * mode. Public handlers react to login, photo, room and message events, and a level chosen from a
 * click or from the opponent's message loads the Game scene after a delay.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Xml;
using System.Collections.Generic;

public class Menu : MonoBehaviour
{
	public Animator menuItems;
	public Animator optsItems;
	public Renderer soundCheck;
	public Renderer ghostCheck;
	public Renderer tiltCheck;
	public Renderer buttonsCheck;
	public Renderer photo;
	public Texture2D defaultTexture;
	public Transform[] levels;
	
	string backCommand = string.Empty;
	bool inited;
	XmlDocument dox;
	
	MultiplayerManager mManager;

	void Start ()
	{
		Application.targetFrameRate = 60;
		// Time.timeScale is global and survives scene loads, so it is reset here to keep the menu
		// running.
		Time.timeScale = 1;
		Screen.sleepTimeout = SleepTimeout.NeverSleep;

		// Set the GhostMode
		UpdateGhostMode(false);
		
		// Set the SoundMode
		UpdateSoundMode(false);
		
		// Set the ControlMode
		UpdateControlMode(false,0);

		// Set Login
		TimeSpan ts = DateTime.Now - lastSignAsked;
		mManager = MultiplayerManager.GetOrCreateInstance(this);
		// lastSignAsked starts at DateTime.MinValue, so the first visit always asks to sign in.
		// After that it asks only two hours after the last attempt, or whenever the user is
		// already authenticated.
		if (ts.TotalHours>=2 || mManager.IsAuthenticated())
		{
			lastSignAsked = DateTime.Now;
			StartCoroutine(LoginGooglePlay());
		}
		
		// Shifts the photo along world X by five times the amount the aspect ratio exceeds 4:3: at
		// 16:9 that is (1.778-1.333)*5 ≈ 2.22 units, and at 4:3 it is zero.
		float fixAspect = (Screen.width/(float)Screen.height-1.333334f)*5;
		photo.transform.Translate(fixAspect,0,0,Space.World);

		// Get All Scores
		if (!inited)
		{
			// Keeps Start from fetching twice for this menu instance; resuming from a pause
			// fetches again regardless.
			inited = true;
			StartCoroutine(GetAllScores());
		}
		
		// Prepare the Ads
		if (!AdsManager.CreateManager())
		{
			AdsManager.RequestBannerAd();
			AdsManager.RequestInterstitialAd();		
		}
	}
	
	void OnApplicationPause(bool pause)
	{
		if (!pause)
		{
			inited = true;
			StartCoroutine(GetAllScores());
		}
	}
	
	void Update ()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			Clicked(backCommand);
		}
	}
	
	IEnumerator GetAllScores()
	{
		// The request body is "h=" followed by the URL-escaped zipped command, and the reply is
		// zipped XML. On a network error dox keeps its previous content.
		byte[] postBytes = System.Text.Encoding.UTF8.GetBytes("h="+WWW.EscapeURL(Zipper.ZipString("c=GetAllRecords&g=midnightdrift")));
		WWW www = new WWW(GameLoop.scoreServiceUrl,postBytes);
		yield return www;
		if (www.error==null)
		{
			string decodeString = Zipper.UnzipString(www.text);
			dox = new XmlDocument();
			dox.LoadXml(decodeString);
			FillAllScores();
		}
		www.Dispose();
		www = null;
	}
	
	void FillAllScores()
	{
		if (dox!=null)
		{
			for (int i = 0; i < levels.Length; i++)
			{
				// Every card is first reset to "BEST" and the default photo, then each record node
				// overwrites its own card.
				levels[i].FindChild("Text").GetComponent<TextMesh>().text = "BEST";
				levels[i].FindChild("Photo").renderer.material.mainTexture = defaultTexture;
			}

			for (int i = 0; i < dox.DocumentElement.ChildNodes.Count; i++)
			{
				XmlNode node = dox.DocumentElement.ChildNodes[i];
				// "no" is a 1-based level number, so "3" fills levels[2]. Names are cut to 20
				// characters, and N0 adds group separators, so 12345 shows as 12,345 in cultures
				// that use a comma.
				int no = int.Parse(node.SelectSingleNode("no").InnerText)-1;
				string name = node.SelectSingleNode("nme").InnerText;
				levels[no].FindChild("Text").GetComponent<TextMesh>().text = name.Substring(0,Mathf.Min(20,name.Length));
				levels[no].FindChild("Best").GetComponent<TextMesh>().text = 
					string.Format("{0:N0}",(int.Parse(node.SelectSingleNode("scr").InnerText)));
				// The card's Photo renderer comes back to UserInfoReceived, which loads that
				// user's picture into it.
				mManager.GetWWWUserInfo(node.SelectSingleNode("uid").InnerText,levels[no].FindChild("Photo").renderer,
				                                 "UserInfoReceived");
			}
		}
	}
	
	void FillLocalScores()
	{
		for (int i = 0; i < levels.Length; i++)
		{
			levels[i].FindChild("Text").GetComponent<TextMesh>().text = "SINGLE";
			levels[i].FindChild("Best").GetComponent<TextMesh>().text = "0";
			levels[i].FindChild("Photo").renderer.material.mainTexture = defaultTexture;
		}
		// The PlayerPrefs keys are 1-based, with HighScore1 for levels[0]; a missing key shows 0.
		for (int i = 0; i < levels.Length; i++)
		{
			levels[i].FindChild("Best").GetComponent<TextMesh>().text = 
				string.Format("{0:N0}",(PlayerPrefs.GetInt("HighScore"+(i+1),0)));
		}
	}
	
	
	IEnumerator LoginGooglePlay()
	{
		int waitTime = mManager.IsAuthenticated() ? 0 : 1;
		yield return new WaitForSeconds(waitTime);
		mManager.Login();
	}
	
	void Clicked(string id)
	{
		// Escape passes backCommand here; when it is empty, no case and no "start" prefix match,
		// so nothing happens. Exact cases such as "startback" match before the default branch
		// tests the prefix.
		switch (id)
		{
			case "best":
				GameLoop.gameMode = GameLoop.GameMode.BEST;
				menuItems.ResetTrigger("back");
				menuItems.SetTrigger("out");
				FillAllScores();
				backCommand = "startback";
				break;
			case "single":
				GameLoop.gameMode = GameLoop.GameMode.SINGLE;
				menuItems.ResetTrigger("back");
				menuItems.SetTrigger("out");
				FillLocalScores();
				backCommand = "startback";
				break;
			case "multi":
				// Multiplayer needs a signed-in user; otherwise the click only starts a login.
				if (mManager.IsAuthenticated())
				{
					GameLoop.gameMode = GameLoop.GameMode.MULTI;
					menuItems.ResetTrigger("back");
					menuItems.SetTrigger("multi");
					backCommand = "multiback";
					menuItems.transform.FindChild("Multiplayer").FindChild("Photo1").renderer.material.mainTexture =
						photo.renderer.material.mainTexture;
					menuItems.transform.FindChild("Multiplayer").FindChild("P1Name").GetComponent<TextMesh>().text = 
						mManager.userInfo.displayName;
					menuItems.transform.FindChild("Multiplayer").FindChild("Photo2").GetComponent<ScrollOffset>().StartIt();
					mManager.QuickConnect();
				}
				else
				{
					mManager.Login();
				}
				break;
			case "options":
				menuItems.ResetTrigger("back");
				menuItems.SetTrigger("opts");
				optsItems.ResetTrigger("out");
				optsItems.SetTrigger("in");
				backCommand = "back";
				break;
			case "back":
				menuItems.SetTrigger("back");
				optsItems.SetTrigger("out");
				break;
			case "more":
				Application.OpenURL("market://search?q=pub:Belsarex games");
				break;
			case "buttons":
				// Control mode 1 means buttons and 0 means tilt.
				UpdateControlMode(true,1);
				break;
			case "tilt":
				UpdateControlMode(true,0);
				break;
			case "ghost":
				UpdateGhostMode(true);
				break;
			case "sounds":
				UpdateSoundMode(true);
				break;
			case "startback":
				menuItems.SetTrigger("back");
				backCommand = string.Empty;
				break;
			case "signout":
				menuItems.SetTrigger("back");
				optsItems.SetTrigger("out");
				backCommand = string.Empty;
				mManager.Logout();
				break;
			case "signin":
				if (!mManager.IsAuthenticated())
				{
					lastSignAsked = DateTime.Now;
					StartCoroutine(LoginGooglePlay());
				}
				break;
			case "multiback":
				menuItems.SetTrigger("back");
				backCommand = string.Empty;
				ResetMultiPlay();
				mManager.LeaveRoom();
				break;
			case "adclose":
				GameObject.Find("FullScreenAd").transform.GetChild(0).gameObject.SetActive(false);
				break;
			default:
				if (id.StartsWith("start"))
				{
					menuItems.SetTrigger("start");
					// The text after "start" is the level number, so "start3" sets level 3.
					GameLoop.currentLevel = int.Parse(id.Substring(5));
					StartCoroutine(LoadLevelDelayed("Game"));
				}
				break;
		}
	}

	void UpdateGhostMode(bool change)
	{
		// Settings read as on (1) when never saved. A change flips the value and stores it, and
		// the texture offset is 0.625 for on and 0.5 for off.
		bool current = PlayerPrefs.GetInt("GhostMode",1)==1;
		if (change)
		{
			current = !current;
			if (current)
			{
				PlayerPrefs.SetInt("GhostMode",1);
			}
			else
			{
				PlayerPrefs.SetInt("GhostMode",0);
			}
		}
		ghostCheck.material.mainTextureOffset = new Vector2(current ? 0.625f : 0.5f,0);
	}

	void UpdateSoundMode(bool change)
	{
		bool current = PlayerPrefs.GetInt("SoundMode",1)==1;
		if (change)
		{
			current = !current;
			if (current)
			{
				PlayerPrefs.SetInt("SoundMode",1);
			}
			else
			{
				PlayerPrefs.SetInt("SoundMode",0);
			}
		}
		soundCheck.material.mainTextureOffset = new Vector2(current ? 0.625f : 0.5f,0);
	}

	void UpdateControlMode(bool change, int mode)
	{
		// Defaults to buttons (1) and is written back on every call, so the default is stored on
		// first run.
		int current = PlayerPrefs.GetInt("ControlMode",1);
		
		if (change)
		{
			current = mode;
		}
		if (current==1)
		{
			tiltCheck.material.mainTextureOffset = new Vector2(0.5f,0);
			buttonsCheck.material.mainTextureOffset = new Vector2(0.625f,0);
		}
		else
		{
			tiltCheck.material.mainTextureOffset = new Vector2(0.625f,0);
			buttonsCheck.material.mainTextureOffset = new Vector2(0.5f,0);
		}
		PlayerPrefs.SetInt("ControlMode",current);
	}
	
	IEnumerator LoadLevelDelayed(string level)
	{
		yield return new WaitForSeconds(0.5f);
		Application.LoadLevelAsync(level);
	}

	void ResetMultiPlay()
	{
		menuItems.transform.FindChild("Multiplayer").FindChild("Photo1").renderer.material.mainTexture = defaultTexture;
		menuItems.transform.FindChild("Multiplayer").FindChild("Photo2").renderer.material.mainTexture = defaultTexture;
		menuItems.transform.FindChild("Multiplayer").FindChild("P1Name").GetComponent<TextMesh>().text = "Connecting...";
		menuItems.transform.FindChild("Multiplayer").FindChild("P2Name").GetComponent<TextMesh>().text = "Searching...";
	}

	IEnumerator DelayedMultiplayerStart(float delay)
	{
		yield return new WaitForSeconds(delay);
		menuItems.SetTrigger("mstart");
		GameLoop.gameMode = GameLoop.GameMode.MULTI;
		StartCoroutine(LoadLevelDelayed("Game"));
	}

	public void LoginOk()
	{
		// Shows the user's name, hides the sign-in prompts and requests the user's picture;
		// PhotoReceived then copies it into the multiplayer Photo1 slot.
		photo.transform.GetChild(0).GetComponent<TextMesh>().text=mManager.userInfo.displayName;
		menuItems.transform.FindChild("LevelSelect").FindChild("SignIn").gameObject.SetActive(false);
		menuItems.transform.FindChild("LevelSelect").FindChild("GPWarning").gameObject.SetActive(false);
		mManager.GetWWWPhoto(mManager.userInfo.photoUrl,photo,"PhotoReceived");
	}
	
	public void PhotoReceived(Renderer uPhoto)
	{
		menuItems.transform.FindChild("Multiplayer").FindChild("Photo1").renderer.material.mainTexture = uPhoto.material.mainTexture;
	}
	
	/// <summary>
	/// Static, so it survives scene reloads within one run but is not saved.
	/// </summary>
	public static DateTime lastSignAsked = DateTime.MinValue;

	public void Logout()
	{
		// Recording the time on logout stops Start from asking again for two hours.
		lastSignAsked = DateTime.Now;
		photo.gameObject.SetActive(false);
		menuItems.transform.FindChild("LevelSelect").FindChild("SignIn").gameObject.SetActive(true);
		menuItems.transform.FindChild("LevelSelect").FindChild("GPWarning").gameObject.SetActive(true);
	}
	
	public void UserInfoReceived(InfoParameters info)
	{
		mManager.GetWWWPhoto(info.userInfo.photoUrl,(Renderer)info.incomingParameter,null);
	}
	
	public void LoginFailed()
	{
		Debug.Log("Login Failed");
	}
	
	public void RoomConnected()
	{
		Debug.Log("Room Connected");
	}
	
	public void RoomProgress(float percent)
	{
	}
	
	public void RoomFailed()
	{
		Debug.Log("Room Failed");
		// A failed room and a left room both reuse "multiback", which resets the lobby texts and
		// leaves the room.
		Clicked("multiback");
	}
	
	public void RoomLeft()
	{
		Clicked("multiback");
	}
	
	public void MessageReceived(XmlDocument dox)
	{
		switch (dox.DocumentElement.Name)
		{
			case "userinfo":
				mManager.GetWWWPhoto(mManager.opponentInfo.photoUrl,
				                     menuItems.transform.FindChild("Multiplayer").FindChild("Photo2").renderer,null);
				menuItems.transform.FindChild("Multiplayer").FindChild("Photo2").GetComponent<ScrollOffset>().StopIt();
				menuItems.transform.FindChild("Multiplayer").FindChild("P2Name").GetComponent<TextMesh>().text = 
					mManager.opponentInfo.displayName;
				// Only the player with order 1 picks a random level and sends it as "levelset".
				if (mManager.userInfo.order==1)
				{
					mManager.SendMessageToAll("levelset",UnityEngine.Random.Range(1,levels.Length).ToString(),true);
				}
				break;
			case "levelset":
				// The level arrives as the element's text, and the game starts two seconds later.
				GameLoop.currentLevel = int.Parse(dox.DocumentElement.InnerText);
				StartCoroutine(DelayedMultiplayerStart(2.0f));
				break;
		}
	}
}
