// Stands in for the game's score service (Ghost.aspx): an HTTP server on 127.0.0.1 that keeps each level's best record
// and its drive, starting from records.xml beside it. Start: dotnet run --project stubs/ScoreService -- PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

public static class ScoreService
{
	public static void Main(string[] args)
	{
		Start(int.Parse(args[0]));
		Console.WriteLine("Score service on http://127.0.0.1:" + args[0] + "/Ghost.aspx");
		Thread.Sleep(Timeout.Infinite);
	}

	public static HttpListener Start(int port)
	{
		XmlDocument records = new XmlDocument();
		records.Load(Path.Combine(AppContext.BaseDirectory, "records.xml"));
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		listener.Start();
		new Thread(() => Serve(listener, records)) { IsBackground = true }.Start();
		return listener;
	}

	// Each request posts h = the zipped query; the answer is the zipped list of records.
	static void Serve(HttpListener listener, XmlDocument records)
	{
		while (listener.IsListening)
		{
			HttpListenerContext context;
			try
			{
				context = listener.GetContext();
			}
			catch (Exception)
			{
				return;
			}
			string body = new StreamReader(context.Request.InputStream).ReadToEnd();
			string query = body.StartsWith("h=") ? Zipper.UnzipString(WebUtility.UrlDecode(body.Substring(2))) : string.Empty;
			byte[] answer = Encoding.UTF8.GetBytes(Zipper.ZipString(Answer(records.DocumentElement, query)));
			context.Response.OutputStream.Write(answer, 0, answer.Length);
			context.Response.Close();
		}
	}

	static string Answer(XmlElement records, string query)
	{
		Dictionary<string, string> q = new Dictionary<string, string>();
		foreach (string[] pair in query.Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2)) q[pair[0]] = pair[1];
		List<XmlElement> all = records.ChildNodes.OfType<XmlElement>().ToList();
		List<XmlElement> level = all.Where(e => q.ContainsKey("l") && e["no"].InnerText == q["l"]).ToList();
		switch (q.ContainsKey("c") ? q["c"] : string.Empty)
		{
		case "GetAllRecords":
			return List(all, "no", "nme", "scr", "uid");
		case "GetMaxRecord":
			return List(level, "id", "nme", "scr", "uid");
		case "GetLevelData":
			return List(level, "id", "dat");
		case "SetMaxRecord":
			if (level.Count == 0)
			{
				// a level's first record
				XmlElement first = (XmlElement)records.AppendChild(records.OwnerDocument.CreateElement("e"));
				first.InnerXml = "<no>" + SecurityElement.Escape(q["l"]) + "</no><id>0</id><nme/><scr/><uid/><dat/>";
				all.Add(first);
				level.Add(first);
			}
			foreach (XmlElement record in level)
			{
				record["id"].InnerText = (all.Max(e => int.Parse(e["id"].InnerText)) + 1).ToString();
				record["scr"].InnerText = q["s"];
				record["nme"].InnerText = q["n"];
				record["uid"].InnerText = q["u"];
				record["dat"].InnerText = q["d"];
			}
			return List(level, "id");
		}
		return List(new List<XmlElement>());
	}

	static string List(List<XmlElement> records, params string[] fields)
	{
		StringBuilder sb = new StringBuilder("<r>");
		foreach (XmlElement record in records)
		{
			sb.Append("<e>");
			foreach (string f in fields) sb.Append("<" + f + ">" + SecurityElement.Escape(record[f].InnerText) + "</" + f + ">");
			sb.Append("</e>");
		}
		return sb.Append("</r>").ToString();
	}
}
