// Stand-in for the streaming services: the HTTP server, its routing and the shared sign-in pages.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
	/// <summary>One request as a route handler sees it.</summary>
	public class Call
	{
		public string Path;
		public Match Match;
		public NameValueCollection Query;
		/// <summary>The query string as sent, without its "?".</summary>
		public string RawQuery;
		public NameValueCollection Headers;
		public string Body;
		/// <summary>The address the client used for this server, e.g. "http://127.0.0.1:5000".</summary>
		public string BaseUrl;
		/// <summary>The host and port of the services' ingest as the client reaches it, e.g. "127.0.0.1:1935".</summary>
		public string IngestAddress;

		public string this[string name] => Match.Groups[name].Success ? Match.Groups[name].Value : Query[name] ?? Form[name];

		public NameValueCollection Form => form ?? (form = Body != null && !Body.TrimStart().StartsWith("{") && !Body.TrimStart().StartsWith("[") ? HttpUtility.ParseQueryString(Body) : new NameValueCollection());
		NameValueCollection form;

		public JObject Json => json ?? (json = Body != null && Body.TrimStart().StartsWith("{") ? JObject.Parse(Body) : new JObject());
		JObject json;

		public string Bearer
		{
			get
			{
				var auth = Headers["Authorization"] ?? "";
				var space = auth.IndexOf(' ');
				return space < 0 ? auth : auth.Substring(space + 1);
			}
		}
	}

	/// <summary>What a route answers.</summary>
	public class Reply
	{
		public int Status = 200;
		public string Body = "";
		public string ContentType = "application/json";
		public string Location;

		public static Reply Json(object value, int status = 200) => new Reply { Status = status, Body = JsonConvert.SerializeObject(value) };
		public static Reply Error(int status, string message) => Json(new { message, error = message }, status);
		public static Reply Redirect(string location) => new Reply { Status = 302, Location = location };
		public static Reply Html(string html) => new Reply { Body = html, ContentType = "text/html" };
		public static Reply NoContent() => new Reply { Status = 204 };
	}

	public class ServiceHost : IDisposable
	{
		readonly HttpListener listener = new HttpListener();
		readonly List<(string method, Regex path, Func<Call, Reply> handler)> routes = new List<(string, Regex, Func<Call, Reply>)>();

		public int Port { get; private set; }
		public string BaseUrl => $"http://127.0.0.1:{Port}";
		public IngestServer Ingest { get; private set; }

		/// <summary>The services, each with its seed account.</summary>
		public KickService Kick { get; private set; }
		public DailymotionService Dailymotion { get; private set; }
		public VimeoService Vimeo { get; private set; }
		public YouTubeService YouTube { get; private set; }
		public FacebookService Facebook { get; private set; }
		public TwitchService Twitch { get; private set; }

		/// <summary>
		/// The settings (environment names) that point the add-ins' web addresses at this server, in the order they were
		/// added: the sign-in pages', then each service's (see <see cref="AddSetting"/>) in the order Start makes them.
		/// </summary>
		public Dictionary<string, string> Settings { get; } = new Dictionary<string, string>();

		/// <summary>Adds a setting (its environment name) with its value, e.g. an address on this server.</summary>
		public void AddSetting(string name, string value) => Settings.Add(name, value);

		/// <summary>Starts the server on the port (0: a free one) and the ingest listener.</summary>
		public static ServiceHost Start(int port = 0, int ingestPort = 0)
		{
			var host = new ServiceHost { Port = port == 0 ? FreePort() : port };
			host.Ingest = new IngestServer(ingestPort);
			host.MapSignInPages();
			host.Kick = new KickService(host);
			host.Dailymotion = new DailymotionService(host);
			host.Vimeo = new VimeoService(host);
			host.YouTube = new YouTubeService(host);
			host.Facebook = new FacebookService(host);
			host.Twitch = new TwitchService(host);
			host.listener.Prefixes.Add(host.BaseUrl + "/");
			host.listener.Start();
			new Thread(host.Serve) { IsBackground = true, Name = "services" }.Start();
			return host;
		}

		public static int FreePort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			var port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		/// <summary>Adds a route; the path is a regular expression over the whole path, with named groups for its parts.</summary>
		public void Map(string method, string path, Func<Call, Reply> handler) => routes.Add((method, new Regex("^" + path + "$"), handler));

		/// <summary>
		/// The sign-in pages every service shares: the callback page that the services' authorize pages send the
		/// browser back to. It hands the result on to the add-in's local listener, whose port is in the state.
		/// </summary>
		void MapSignInPages()
		{
			const string callback = "/auth/callback";
			AddSetting("PLUGINAUTHCALLBACKURL", BaseUrl + callback);
			Map("GET", callback, call =>
			{
				var state = call.Query["state"];
				int port;
				try { port = (int)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(state ?? "")))["cbport"]; }
				catch (Exception) { return Reply.Error(400, "invalid state"); }
				return Reply.Redirect($"http://127.0.0.1:{port}/?{call.RawQuery}");
			});
		}

		void Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try { context = listener.GetContext(); }
				catch (Exception) { return; }
				ThreadPool.QueueUserWorkItem(_ => Handle(context));
			}
		}

		void Handle(HttpListenerContext context)
		{
			var request = context.Request;
			Reply reply;
			try
			{
				string body;
				using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
				var path = request.Url.AbsolutePath;
				var (handler, match) = routes.Where(r => r.method == request.HttpMethod).Select(r => (r.handler, match: r.path.Match(path))).FirstOrDefault(r => r.match.Success);
				if (handler == null)
					reply = Reply.Error(404, "no such endpoint: " + request.HttpMethod + " " + path);
				else
				{
					var baseUrl = $"http://{request.Url.Authority}";
					lock (this)
						reply = handler(new Call
						{
							Path = path, Match = match, Query = request.QueryString, RawQuery = request.Url.Query.TrimStart('?'),
							Headers = request.Headers, Body = body, BaseUrl = baseUrl, IngestAddress = $"{new Uri(baseUrl).Host}:{Ingest.Port}",
						});
				}
			}
			catch (Exception ex)
			{
				reply = Reply.Error(500, ex.Message);
			}
			var response = context.Response;
			response.StatusCode = reply.Status;
			if (reply.Location != null) response.RedirectLocation = reply.Location;
			response.ContentType = reply.ContentType;
			var bytes = Encoding.UTF8.GetBytes(reply.Body ?? "");
			response.ContentLength64 = bytes.Length;
			try
			{
				response.OutputStream.Write(bytes, 0, bytes.Length);
				response.Close();
			}
			catch (Exception) { }
		}

		public void Dispose()
		{
			listener.Close();
			Ingest.Dispose();
		}
	}

	/// <summary>
	/// The services' ingest: an encoder connects and sends its stream key as the first line; the key's stream is
	/// live while that connection stays open.
	/// </summary>
	public class IngestServer : IDisposable
	{
		readonly TcpListener listener;
		readonly Dictionary<string, int> live = new Dictionary<string, int>();
		readonly Dictionary<string, DateTime> firstLive = new Dictionary<string, DateTime>();

		public int Port { get; }

		public IngestServer(int port)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			new Thread(Accept) { IsBackground = true, Name = "ingest" }.Start();
		}

		public bool IsLive(string key)
		{
			lock (live) return key != null && live.ContainsKey(key);
		}

		/// <summary>When a stream with the key first connected; null when none has.</summary>
		public DateTime? LiveSince(string key)
		{
			lock (live) return key != null && firstLive.TryGetValue(key, out var since) ? since : (DateTime?)null;
		}

		/// <summary>The keys of the streams on the ingest now.</summary>
		public string[] LiveKeys()
		{
			lock (live) return live.Keys.ToArray();
		}

		void Accept()
		{
			while (true)
			{
				TcpClient client;
				try { client = listener.AcceptTcpClient(); }
				catch (Exception) { return; }
				new Thread(() => Receive(client)) { IsBackground = true }.Start();
			}
		}

		void Receive(TcpClient client)
		{
			string key = null;
			try
			{
				using (client)
				using (var reader = new StreamReader(client.GetStream()))
				{
					key = reader.ReadLine();
					if (string.IsNullOrEmpty(key)) return;
					lock (live)
					{
						live[key] = live.TryGetValue(key, out var n) ? n + 1 : 1;
						if (!firstLive.ContainsKey(key)) firstLive[key] = DateTime.UtcNow;
					}
					while (reader.ReadLine() != null) { }
				}
			}
			catch (Exception) { }
			finally
			{
				if (!string.IsNullOrEmpty(key))
					lock (live) if (--live[key] == 0) live.Remove(key);
			}
		}

		public void Dispose() => listener.Stop();
	}
}
