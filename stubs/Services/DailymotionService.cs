// Stand-in for the Dailymotion service: its sign-in and API under /dailymotion (the token, user/me, logout,
// and the JSON call envelope posted to the API root), with a seed account that has live videos, one that may
// not stream live, and a second ingest region beside the services' ingest.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Services
{
	public class DailymotionService
	{
		public class Account { public string id, username; public bool can_create_live, partner; }

		public class Video
		{
			public string id, owner, title, channel, mode = "live", gamename;
			public readonly string secret = Guid.NewGuid().ToString("N").Substring(0, 10);
			public long? live_ad_break_end_time;
			/// <summary>The stream key: the part of the publish address after "publish-dm/".</summary>
			public string Key => id + "?auth=" + secret;
		}

		public class Game { public string id, title; }

		public const string UserName = "dmstreamer", ViewerName = "dmviewer";

		public readonly SignIn SignIn = new SignIn("placeholder-DmApiKey", "placeholder-DmApiSecret");

		/// <summary>The account the authorize page signs in (the user's choice in the browser).</summary>
		public string SignInAs = UserName;

		public readonly List<Account> Accounts = new List<Account>
		{
			new Account { id = "u1001", username = UserName, can_create_live = true },
			new Account { id = "u1002", username = ViewerName, can_create_live = false },
		};

		public readonly List<Video> Videos = new List<Video>
		{
			new Video { id = "x1news", owner = UserName, title = "Morning news", channel = "news" },
			new Video { id = "x2game", owner = UserName, title = "Speedrun night", channel = "videogames" },
			new Video { id = "x3clip", owner = UserName, title = "Holiday clip", channel = "travel", mode = "vod" },
		};

		public readonly List<Game> Games = new List<Game>
		{
			new Game { id = "g101", title = "Minecraft" }, new Game { id = "g102", title = "Mario Kart" }, new Game { id = "g103", title = "Minesweeper" },
		};

		/// <summary>The second ingest region.</summary>
		public readonly IngestServer Ingest2 = new IngestServer(0);

		readonly ServiceHost host;
		int created;

		public DailymotionService(ServiceHost host)
		{
			this.host = host;
			const string root = "/dailymotion";
			host.AddSetting("DMAPIURL", host.BaseUrl + root);
			host.Map("GET", root + "/oauth/authorize", call => SignIn.Authorize(call, SignInAs));
			host.Map("POST", root + "/oauth/token", IssueToken);
			host.Map("GET", root + "/logout", call => { SignIn.Revoke(call.Bearer); return Reply.Json(new { }); });
			host.Map("POST", root + "/?", Envelope);
		}

		public bool IsLive(Video video) => host.Ingest.IsLive(video.Key) || Ingest2.IsLive(video.Key);

		Reply IssueToken(Call call)
		{
			if (!SignIn.IsClient(call.Form["client_id"], call.Form["client_secret"]))
				return Reply.Json(new { error = "invalid_client", error_description = "Unknown client." }, 401);
			var token = SignIn.Grant(call.Form);
			if (token == null)
				return Reply.Json(new { error = "invalid_grant", error_description = "The code or refresh token is invalid." }, 400);
			return Reply.Json(new { token.access_token, token.expires_in, token.refresh_token, token.scope, uid = Accounts.First(a => a.username == token.Account).id });
		}

		/// <summary>A call {"call": "VERB /resource", "args": {...}}, answered {"result": ...} or {"error": {code, message, type}}.</summary>
		Reply Envelope(Call call)
		{
			var account = Accounts.FirstOrDefault(a => a.username == SignIn.Account(call.Bearer));
			if (account == null)
				return Error(401, SignIn.Find(call.Bearer) is Token t && !t.Revoked ? "The access token has expired." : "Invalid access token.", "invalid_token");
			// Only a single call object is read here, with no id. The Dailymotion API's batch form
			// instead posts an array of such calls and answers with an array tagged by their ids.
			var verb = ((string)call.Json["call"] ?? "").Split(new[] { ' ' }, 2);
			var path = verb.Length > 1 ? verb[1].Trim('/') : "";
			var args = call.Json["args"] as JObject ?? new JObject();
			var video = path.StartsWith("video/") ? Videos.FirstOrDefault(v => v.id == path.Substring(6)) : null;
			switch (verb[0] + " " + (video != null ? "video/{id}" : path))
			{
				case "GET user/me":
					return Result(new { account.id, account.username, screenname = account.username, status = "active", type = "ugc", account.can_create_live, limits = new { } });
				case "GET me/videos":
					return Page(Videos.Where(v => v.owner == account.username && ((string)args["filters"] != "all-live" || v.mode == "live")).Select(v => Json(v, call)), args);
				case "POST me/videos":
					if (!account.can_create_live && (string)args["mode"] == "live")
						return Error(403, "This account may not create live videos.", "access_forbidden");
					video = new Video { id = "x9new" + ++created, owner = account.username, title = (string)args["title"], mode = (string)args["mode"] ?? "vod" };
					Videos.Add(video);
					return Result(Json(video, call));
				case "GET videos":
					return Page(Videos.Select(v => Json(v, call)), args);
				case "GET games":
					return Page(Games.Where(g => g.title.IndexOf((string)args["search"] ?? "", StringComparison.OrdinalIgnoreCase) >= 0), args);
				case "GET video/{id}":
					return Result(Json(video, call));
				case "POST video/{id}":
				case "DELETE video/{id}":
					if (video.owner != account.username)
						return Error(403, "This video is another account's.", "access_forbidden");
					if (verb[0] == "DELETE")
					{
						Videos.Remove(video);
						return Result(new { video.id });
					}
					if (args["gamename"] != null)
						video.gamename = (string)args["gamename"];
					string refused = null;
					if (args["live_launch_ad_break"] != null)
					{
						refused = !account.partner ? "Ad breaks are for partners." : !IsLive(video) ? "The video is not live." : null;
						if (refused == null)
							video.live_ad_break_end_time = DateTimeOffset.UtcNow.AddSeconds(30 * (int)args["live_launch_ad_break"]).ToUnixTimeSeconds();
					}
					var reply = JObject.FromObject(Json(video, call));
					reply["access_error"] = refused == null ? null : JObject.FromObject(new { message = refused });
					return Result(reply);
				default:
					return path.StartsWith("video/") ? Error(404, "The specified resource could not be found.", "not_found") : Error(501, "No such method: " + verb[0] + " /" + path, "invalid_method");
			}
		}

		/// <summary>
		/// Every video comes back with this same fixed set of fields whatever the call's fields
		/// argument asks for. The Dailymotion API differs: its fields argument picks the fields a
		/// reply holds.
		/// </summary>
		object Json(Video v, Call call)
		{
			var host = new Uri(call.BaseUrl).Host;
			return new
			{
				v.id, v.title, v.channel, v.mode, v.gamename, v.live_ad_break_end_time, onair = IsLive(v), @private = false,
				url = $"{call.BaseUrl}/dailymotion/video/{v.id}",
				live_publish_url = $"rtmp://{call.IngestAddress}/publish-dm/{v.Key}",
				live_ingests = new Dictionary<string, string>
				{
					{ "Paris", $"rtmp://{call.IngestAddress}/publish-dm" }, { "Singapore", $"rtmp://{host}:{Ingest2.Port}/publish-dm" },
				},
				partner = Accounts.First(a => a.username == v.owner).partner,
			};
		}

		static Reply Page<T>(IEnumerable<T> items, JObject args)
		{
			var all = items.ToList();
			// The limit is taken as given, with no upper bound, whereas the Dailymotion API allows
			// at most 100 items a page.
			var limit = (int?)args["limit"] ?? 10;
			var page = (int?)args["page"] ?? 1;
			return Result(new { page, limit, total = all.Count, has_more = page * limit < all.Count, list = all.Skip((page - 1) * limit).Take(limit) });
		}

		static Reply Result(object result) => Reply.Json(new { result });

		static Reply Error(int code, string message, string type) => Reply.Json(new { error = new { code, message, type } }, code);
	}
}
