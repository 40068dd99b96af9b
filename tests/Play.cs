using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GooglePlayGames;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the game the README's way on the stand-ins, with a score service of its own; frames don't wait for the clock.
static class Play
{
	static HttpListener scores;

	public static string ScoreUrl { get { return Environment.GetEnvironmentVariable("DRIFT_SCORES"); } }

	public static int FreePort()
	{
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	public static string Start(string player = "Ann", bool scoreService = true)
	{
		if (scores != null) scores.Stop();
		int port = FreePort();
		scores = scoreService ? ScoreService.Start(port) : null;
		Environment.SetEnvironmentVariable("DRIFT_SCORES", "http://127.0.0.1:" + port + "/Ghost.aspx");
		Environment.SetEnvironmentVariable("DRIFT_DATA", Directory.CreateTempSubdirectory().FullName);
		Environment.SetEnvironmentVariable("DRIFT_PLAYER", player);
		Environment.SetEnvironmentVariable("DRIFT_PHOTO", ScoreUrl + "?photo=" + player);
		Environment.SetEnvironmentVariable("DRIFT_MATCH_PORT", FreePort().ToString());
		return Restart();
	}

	// a new start of the game on the same data
	public static string Restart()
	{
		Menu.lastSignAsked = DateTime.MinValue;
		PlayGames.SignOut();
		Host.realTime = false;
		return Capture(Host.Start);
	}

	static string Capture(Func<string> run)
	{
		StringWriter console = new StringWriter();
		Console.SetOut(console);
		string seen = run();
		return console + seen;
	}

	// what the player sees after these commands, console lines first
	public static string Do(params string[] commands)
	{
		return Capture(() => string.Concat(commands.Select(Host.Do)));
	}

	public static string Race(int level = 1, int drives = 0)
	{
		return Do(new[] { "click single", "click start" + level, "wait 2.5" }.Concat(Enumerable.Repeat("drive", drives)).ToArray());
	}

	public static string Text(string path)
	{
		TextMesh t = UnityEngine.Object.FindObjectsOfType<TextMesh>().FirstOrDefault(m => m.transform.parent.gameObject.name + "/" + m.gameObject.name == path);
		return t ? t.text : null;
	}

	public static T Find<T>(string name) where T : Component
	{
		return GameObject.Find(name).GetComponent<T>();
	}

	// runs frames, at the clock's pace, until the condition holds
	public static void Until(Func<bool> condition, int seconds = 10)
	{
		for (DateTime end = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(5))
		{
			Assert.True(DateTime.Now < end, "timed out");
			Capture(() => { Host.Run(1 / 60f); return null; });
		}
	}

	// a command to the score service, as the game sends it
	public static string Post(string query)
	{
		WWW www = new WWW(ScoreUrl, Encoding.UTF8.GetBytes("h=" + WWW.EscapeURL(Zipper.ZipString(query + "&g=midnightdrift"))));
		while (!www.isDone) Thread.Sleep(5);
		return Zipper.UnzipString(www.text);
	}

	// the other player, in this process, over the quick match that the game waits in
	public static QuickMatch Opponent(string name = "Bob")
	{
		int port = int.Parse(Environment.GetEnvironmentVariable("DRIFT_MATCH_PORT"));
		Until(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port));
		QuickMatch match = new QuickMatch(new Player { id = "id" + name, name = name, photoUrl = string.Empty });
		Until(() => match.opponent != null);
		match.Send("1|<userinfo>id" + name + "</userinfo>");
		return match;
	}

	// a two-player race, as far as the game's "ready"
	public static QuickMatch MultiRace()
	{
		Do("click multi");
		QuickMatch bob = Opponent();
		Next(bob, "levelset");
		Do("wait 2.5");
		Next(bob, "ready");
		return bob;
	}

	public static string Next(QuickMatch match, string element)
	{
		string line = null;
		Until(() => match.TryReceive(out line) && line.Contains("<" + element + ">"));
		return line;
	}
}
