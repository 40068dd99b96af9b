// Stands in for Google Play Games: sign-in as the player that the setting DRIFT_PLAYER names (photo: DRIFT_PHOTO),
// leaderboards kept for this run, player look-up, and a two-player quick match over loopback (port: DRIFT_MATCH_PORT).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace GooglePlayGames
{
	public class Player
	{
		public string id, name, photoUrl;
	}

	public static class PlayGames
	{
		// each board keeps each player's best score reported in this run
		static readonly Dictionary<string, Dictionary<string, long>> boards = new Dictionary<string, Dictionary<string, long>>();
		internal static readonly ConcurrentDictionary<string, Player> opponents = new ConcurrentDictionary<string, Player>();

		public static Player localPlayer { get; private set; }

		// Fails with no player name set.
		public static bool SignIn()
		{
			string name = Environment.GetEnvironmentVariable("DRIFT_PLAYER");
			if (string.IsNullOrEmpty(name)) return false;
			string id = "g" + Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(name)), 0, 8);
			localPlayer = new Player { id = id, name = name, photoUrl = Environment.GetEnvironmentVariable("DRIFT_PHOTO") ?? string.Empty };
			return true;
		}

		public static void SignOut()
		{
			localPlayer = null;
		}

		public static void ReportScore(long score, string board)
		{
			if (!boards.ContainsKey(board)) boards[board] = new Dictionary<string, long>();
			long best;
			boards[board].TryGetValue(localPlayer.name, out best);
			boards[board][localPlayer.name] = Math.Max(best, score);
		}

		public static void ShowLeaderboard(string board)
		{
			Console.WriteLine("Leaderboard " + board + ":");
			int rank = 1;
			foreach (KeyValuePair<string, long> entry in (boards.ContainsKey(board) ? boards[board] : new Dictionary<string, long>()).OrderByDescending(e => e.Value))
			{
				Console.WriteLine("  " + rank++ + ". " + entry.Key + " " + entry.Value);
			}
		}

		// The signed-in player and the opponents met as known; anyone else by the id alone.
		public static Player LookUp(string id)
		{
			if (localPlayer != null && localPlayer.id == id) return localPlayer;
			return opponents.TryGetValue(id, out Player known) ? known : new Player { id = id, name = id, photoUrl = string.Empty };
		}
	}

	// The first player to ask waits for a second; the two exchange id, name and photo URL, then lines of text in order.
	// What is received waits in a queue for the game's thread.
	public class QuickMatch
	{
		readonly ConcurrentQueue<string> received = new ConcurrentQueue<string>();
		TcpListener listener;
		TcpClient client;
		StreamWriter writer;

		public volatile bool waited, ended;
		public volatile Player opponent;

		public QuickMatch(Player me)
		{
			new Thread(() => Run(me)) { IsBackground = true }.Start();
		}

		void Run(Player me)
		{
			int port = int.Parse(Environment.GetEnvironmentVariable("DRIFT_MATCH_PORT") ?? "7777");
			try
			{
				try
				{
					listener = new TcpListener(IPAddress.Loopback, port);
					listener.Start();
					waited = true;
					client = listener.AcceptTcpClient();
					listener.Stop();
				}
				catch (SocketException) when (!waited)
				{
					client = new TcpClient();
					client.Connect(IPAddress.Loopback, port);
				}
				StreamReader reader = new StreamReader(client.GetStream());
				writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
				writer.WriteLine(me.id + "\t" + me.name + "\t" + me.photoUrl);
				string[] hello = reader.ReadLine().Split('\t');
				opponent = PlayGames.opponents[hello[0]] = new Player { id = hello[0], name = hello[1], photoUrl = hello[2] };
				string line;
				while ((line = reader.ReadLine()) != null) received.Enqueue(line);
			}
			catch (Exception)
			{
			}
			ended = true;
		}

		public bool TryReceive(out string line)
		{
			return received.TryDequeue(out line);
		}

		public void Send(string line)
		{
			try
			{
				lock (received) writer.WriteLine(line);
			}
			catch (IOException)
			{
			}
		}

		public void Leave()
		{
			if (listener != null) listener.Stop();
			if (client != null) client.Close();
		}
	}
}
