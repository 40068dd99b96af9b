/*
 * Holds a single sign-in and match session that survives scene loads, and reports each outcome to
 * whichever behaviour last asked for the instance. Update polls the match every frame. When an
 * opponent appears, it marks the room connected, picks this player's order and sends the user id.
 * It then reads the numbered messages that have arrived, passing "n" state messages to clients in
 * mode 0 and every other message to the owner. While connected, it pushes the data of each mode 1
 * client at pushRate times a second. Login must succeed before a match connects, because Update
 * writes the order into userInfo.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using GooglePlayGames;

// One manager for the whole run: wraps Google Play Games and hands each answer, as a message, to its owner.
public class MultiplayerManager : MonoBehaviour
{
	/// <summary>
	/// Pushes per second: at 5, clients send at most every 0.2 s of game time.
	/// </summary>
	public static float pushRate = 5;
	static MultiplayerManager instance;
	static List<MultiplayerClient> clients = new List<MultiplayerClient>();

	public UserInfo userInfo;
	public UserInfo opponentInfo;
	public int lastMessageId;
	public int maxMessageId;

	MonoBehaviour owner;
	QuickMatch match;
	bool connected;
	int messageCount;
	float lastPush;

	public static MultiplayerManager GetOrCreateInstance(MonoBehaviour owner)
	{
		if (!instance)
		{
			GameObject go = new GameObject("MultiplayerManager");
			DontDestroyOnLoad(go);
			instance = go.AddComponent<MultiplayerManager>();
		}
		// Replaced on every call, so answers go to the latest caller, not to the one that created
		// the instance.
		instance.owner = owner;
		return instance;
	}

	public static void RegisterClient(MultiplayerClient client)
	{
		clients.Add(client);
	}

	public static void UnRegisterClient(MultiplayerClient client)
	{
		clients.Remove(client);
	}

	void Answer(string message, object value)
	{
		if (owner)
		{
			owner.SendMessage(message, value, SendMessageOptions.DontRequireReceiver);
		}
	}

	UserInfo ToUserInfo(Player player)
	{
		return new UserInfo() { userId = player.id, displayName = player.name, photoUrl = player.photoUrl };
	}

	public bool IsAuthenticated()
	{
		return userInfo != null;
	}

	public void Login()
	{
		if (PlayGames.SignIn())
		{
			userInfo = ToUserInfo(PlayGames.localPlayer);
			Answer("LoginOk", null);
		}
		else
		{
			Answer("LoginFailed", null);
		}
	}

	public void Logout()
	{
		PlayGames.SignOut();
		userInfo = null;
		Answer("Logout", null);
	}

	public void QuickConnect()
	{
		LeaveRoom();
		match = new QuickMatch(PlayGames.localPlayer);
	}

	public bool IsInRoom()
	{
		return connected;
	}

	public void LeaveRoom()
	{
		if (match != null)
		{
			match.Leave();
		}
		match = null;
		connected = false;
	}

	public void SendMessageToAll(string name, string content, bool toSelf)
	{
		// For example, name "n" with content "x" gives "<n>x</n>". Receive parses it, so the
		// content must be valid XML text.
		string xml = "<" + name + ">" + content + "</" + name + ">";
		Send(xml);
		if (toSelf)
		{
			Receive(xml);
		}
	}

	// every message sent is numbered, after the last one received
	void Send(string xml)
	{
		if (connected)
		{
			// The wire form is "number|xml". After message 9 is received, the next message sent is
			// "10|...".
			match.Send(++messageCount + "|" + xml);
		}
	}

	void Receive(string xml)
	{
		XmlDocument dox = new XmlDocument();
		dox.LoadXml(xml);
		switch (dox.DocumentElement.Name)
		{
		case "n":
			// A received "n" message reaches clients only while lastMessageId is above
			// maxMessageId. Otherwise it is dropped and the owner gets no answer.
			if (lastMessageId <= maxMessageId)
			{
				return;
			}
			// Clients get the state wrapped in a <u> root, not the bare <n> element.
			dox.LoadXml("<u>" + xml + "</u>");
			foreach (MultiplayerClient client in clients.ToArray())
			{
				if (client.mode == 0)
				{
					client.SetSerializedData(dox);
				}
			}
			return;
		case "userinfo":
			opponentInfo = ToUserInfo(PlayGames.LookUp(dox.DocumentElement.InnerText));
			// Orders are 1 and 2, so the opponent gets the other one: 1 gives 2, and 2 gives 1.
			opponentInfo.order = 3 - userInfo.order;
			break;
		}
		Answer("MessageReceived", dox);
	}

	void Update()
	{
		if (match == null)
		{
			return;
		}
		// Read before the messages are drained, so anything that arrived along with the end is
		// still handled.
		bool ended = match.ended;
		if (!connected && match.opponent != null)
		{
			connected = true;
			userInfo.order = match.waited ? 1 : 2;
			Answer("RoomConnected", null);
			SendMessageToAll("userinfo", userInfo.userId, false);
		}
		string line;
		// The match is re-checked because a handler called from Receive may leave the room.
		while (match != null && match.TryReceive(out line))
		{
			int bar = line.IndexOf('|');
			lastMessageId = int.Parse(line.Substring(0, bar));
			// Keeps local numbering ahead of every number the other side has used.
			messageCount = Mathf.Max(messageCount, lastMessageId);
			Receive(line.Substring(bar + 1));
		}
		if (match == null)
		{
			return;
		}
		if (ended)
		{
			bool wasConnected = connected;
			LeaveRoom();
			// A match that ends after connecting reports RoomLeft. One that ends before an
			// opponent was found reports RoomFailed.
			Answer(wasConnected ? "RoomLeft" : "RoomFailed", null);
		}
		else if (!connected)
		{
			// The progress value is fixed at 50 while waiting.
			Answer("RoomProgress", 50f);
		}
		else if (Time.time >= lastPush + 1 / pushRate)
		{
			lastPush = Time.time;
			foreach (MultiplayerClient client in clients.ToArray())
			{
				if (client.mode == 1)
				{
					Send(client.GetSerializedData());
				}
			}
		}
	}

	public void GetWWWPhoto(string url, Renderer r, string callback)
	{
		if (!string.IsNullOrEmpty(url))
		{
			StartCoroutine(LoadPhoto(url, r, callback));
		}
	}

	IEnumerator LoadPhoto(string url, Renderer r, string callback)
	{
		WWW www = new WWW(url);
		yield return www;
		// The texture is set only if the download had no error and the renderer still exists. The
		// callback then receives that renderer.
		if (www.error == null && r)
		{
			r.material.mainTexture = www.texture;
			if (callback != null)
			{
				Answer(callback, r);
			}
		}
	}

	public void GetWWWUserInfo(string userId, Renderer r, string callback)
	{
		// Answers at once, without a download, with the looked-up player and the renderer passed
		// through.
		Answer(callback, new InfoParameters() { userInfo = ToUserInfo(PlayGames.LookUp(userId)), incomingParameter = r });
	}

	public void PushScore(long score, string boardId)
	{
		if (IsAuthenticated())
		{
			PlayGames.ReportScore(score, boardId);
			Answer("ScorePostDone", true);
		}
		else
		{
			Answer("NeedSignIn", null);
		}
	}

	public void ShowLeaderBoard(string boardId)
	{
		PlayGames.ShowLeaderboard(boardId);
	}
}
