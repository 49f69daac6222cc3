// Stand-in for the Facebook service: its sign-in dialog under /facebook/www and the Graph API under
// /facebook/graph/vX.Y (the user with pages, groups, events, permissions and friends; live videos of a
// target; search of tags, places, games and countries; ad breaks), with one seed user who has a page,
// a group and an event. A live video is live once its stream key reached the ingest; watch requests
// (/facebook/watch/ID) count its viewers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Services
{
	public class FacebookService
	{
		public class Video
		{
			public string id, Target, Title = "", Description = "", Privacy, PlaceId, GameName, GameId, Countries, Cover, StreamKey;
			public List<string> Tags = new List<string>();
			/// <summary>Set to go live once the stream arrives (else unpublished, or scheduled with PlannedStart).</summary>
			public bool Published, ManualMode, Ended, AdBreakIntent;
			public long? PlannedStart;
			public DateTime Created = DateTime.UtcNow;
			public int Views;
			/// <summary>Ad breaks played, by their time offset in the stream.</summary>
			public List<string> AdBreaks = new List<string>();
			public DateTime? LastAdBreak;
		}

		public readonly SignIn SignIn = new SignIn("placeholder-FacebookAppKey", "placeholder-FacebookAppSecret");
		public const string UserId = "100001", UserName = "Seed User", PageId = "200001", PageName = "Seed Page",
			GroupId = "300001", GroupName = "Seed Group", EventId = "400001", EventName = "Seed Event";
		/// <summary>The scopes the user granted the app (sign-in adds those it asked for).</summary>
		public readonly HashSet<string> Granted = new HashSet<string>();
		/// <summary>The scopes the user declines on the sign-in dialog.</summary>
		public readonly HashSet<string> Declined = new HashSet<string>();
		public int Friends = 12;
		/// <summary>How long a live video may stream, in seconds.</summary>
		public int TimeLimitSeconds = 8 * 3600;
		/// <summary>The page is onboarded for ad breaks; they need this many viewers, this long after the start and between breaks.</summary>
		public bool AdsOnboarded = true;
		public int AdViewerThreshold = 1, AdFirstBreakSecs = 0, AdBetweenBreaksSecs = 300, AdPreparingMs = 1000, AdDurationMs = 2000, AdPollingMs = 5000;
		public readonly Dictionary<string, Video> Videos = new Dictionary<string, Video>();

		public readonly Dictionary<string, string> Tags = new Dictionary<string, string>
		{
			{ "6003940339466", "Video games" }, { "6003107902433", "Music" }, { "6003985771306", "Technology" }, { "6002839660079", "Cooking" },
		};
		public readonly Dictionary<string, string> Places = new Dictionary<string, string>
		{
			{ "110000001", "Central Park" }, { "110000002", "Harbour Bridge" }, { "110000003", "Old Town Square" },
		};
		public readonly Dictionary<string, string> Games = new Dictionary<string, string>
		{
			{ "120000001", "Minecraft" }, { "120000002", "Chess" }, { "120000003", "Tetris" },
		};
		public readonly Dictionary<string, string> Countries = new Dictionary<string, string>
		{
			{ "US", "United States" }, { "CA", "Canada" }, { "BR", "Brazil" }, { "GB", "United Kingdom" }, { "DE", "Germany" }, { "PH", "Philippines" },
		};

		readonly ServiceHost host;
		int nextId = 500001;
		string pageToken;

		public FacebookService(ServiceHost host)
		{
			this.host = host;
			const string graph = "/facebook/graph", www = "/facebook/www", g = graph + "/v[0-9.]+";
			host.AddSetting("FACEBOOKGRAPHURL", host.BaseUrl + graph);
			host.AddSetting("FACEBOOKWWWURL", host.BaseUrl + www);
			host.AddSetting("FACEBOOKRTMPSERVERURLDEFAULT", $"rtmps://127.0.0.1:{host.Ingest.Port}/rtmp/");
			host.Map("GET", www + "/v[0-9.]+/dialog/oauth", call => SignIn.Authorize(call, UserId));
			host.Map("GET", g + "/oauth/access_token", IssueToken);
			host.Map("GET", g + "/search", call => Authorized(call, () => Search(call)));
			host.Map("GET", g + "/(?<id>[^/]+)/friends", call => Authorized(call, () => Reply.Json(new { data = new object[0], summary = new { total_count = Friends } })));
			host.Map("GET", g + "/(?<id>[^/]+)/(?<edge>accounts|groups|events)", call => Authorized(call, () =>
				call["id"] == UserId || call["id"] == "me" ? Reply.Json(Edge(call, call["edge"])) : Error(404, "Unknown user " + call["id"])));
			host.Map("GET", g + "/(?<id>[^/]+)/live_videos", call => Authorized(call, () =>
				Reply.Json(new { data = Videos.Values.Where(v => v.Target == call["id"]).Select(v => VideoJson(v, call)) })));
			host.Map("POST", g + "/(?<id>[^/]+)/live_videos", call => Authorized(call, () => CreateVideo(call)));
			host.Map("GET", g + "/(?<id>[^/]+)", call => Authorized(call, () => GetObject(call)));
			host.Map("POST", g + "/(?<id>[^/]+)", call => Authorized(call, () =>
				Videos.TryGetValue(call["id"], out var v) ? UpdateVideo(v, call) : Error(404, ObjectMissing(call["id"]))));
			host.Map("DELETE", g + "/(?<id>[^/]+)", call => Authorized(call, () =>
				Videos.Remove(call["id"]) ? Reply.Json(new { success = true }) : Error(404, ObjectMissing(call["id"]))));
			host.Map("GET", "/facebook/watch/(?<id>[^/]+)", call =>
			{
				if (!Videos.TryGetValue(call["id"], out var v) || Status(v) != "LIVE" || !host.Ingest.IsLive(v.StreamKey)) return Error(404, "not live");
				v.Views++;
				return Reply.Html($"<p>Watching {v.Title}</p>");
			});
		}

		/// <summary>The status the Graph reports: LIVE once the stream arrived (until ended: VOD), SCHEDULED_LIVE while waiting for it.</summary>
		public string Status(Video v) => v.Ended ? "VOD" : !v.Published ? "UNPUBLISHED" : host.Ingest.LiveSince(v.StreamKey) != null ? "LIVE" : "SCHEDULED_LIVE";

		Reply IssueToken(Call call)
		{
			if (!SignIn.IsClient(call.Query["client_id"], call.Query["client_secret"])) return Error(401, "Invalid client");
			var token = SignIn.Exchange(call.Query["code"]);
			if (token == null) return Error(400, "Invalid verification code");
			foreach (var scope in (token.scope ?? "").Split(',').Where(s => s.Length > 0 && !Declined.Contains(s))) Granted.Add(scope);
			return Reply.Json(new { token.access_token, token_type = "bearer", token.expires_in });
		}

		Reply GetObject(Call call)
		{
			var id = call["id"];
			if (id == "me" || id == UserId)
				return Reply.Json((call.Query["fields"] ?? "").Contains("accounts") ? (object)new
				{
					id = UserId, name = UserName, timezone = 0, accounts = Edge(call, "accounts"), groups = Edge(call, "groups"), events = Edge(call, "events"),
					permissions = new { data = Granted.Select(p => new { permission = p, status = "granted" }) },
				} : new { id = UserId, name = UserName, timezone = 0 });
			if (Videos.TryGetValue(id, out var v))
				return Reply.Json(VideoJson(v, call));
			var name = new[] { Tags, Places, Games, new Dictionary<string, string> { { PageId, PageName }, { GroupId, GroupName }, { EventId, EventName } } }
				.Select(d => d.TryGetValue(id, out var n) ? n : null).FirstOrDefault(n => n != null);
			return name == null ? Error(404, ObjectMissing(id)) : Reply.Json(new { id, name });
		}

		/// <summary>A batch of the user's pages, groups or events (limit, after), each shown once its scope is granted.</summary>
		object Edge(Call call, string edge)
		{
			var user = new { id = UserId, name = UserName };
			IList<object> items =
				edge == "accounts" ? (Granted.Contains("pages_show_list") ? new object[] { new { id = PageId, name = PageName, access_token = PageToken(), events = new { data = new object[0] } } } : new object[0])
				: edge == "groups" ? (Granted.Contains("publish_to_groups") ? new object[] { new { id = GroupId, name = GroupName } } : new object[0])
				: (Granted.Contains("user_events") ? new object[] { new { id = EventId, name = EventName, is_page_owned = false, owner = user } } : new object[0]);
			int.TryParse(call.Query["limit"], out var limit);
			int.TryParse(call.Query["after"], out var after);
			limit = limit > 0 ? limit : 25;
			var next = after + limit < items.Count
				? $"{call.BaseUrl}{Regex.Match(call.Path, "^/facebook/graph/v[0-9.]+").Value}/{UserId}/{edge}?access_token={Uri.EscapeDataString(call.Query["access_token"] ?? "")}&limit={limit}&after={after + limit}" : null;
			// The paging cursors here are plain item offsets written as numbers, whereas the Graph
			// API's cursors are opaque strings.
			return new { data = items.Skip(after).Take(limit), paging = new { cursors = new { before = after.ToString(), after = (after + limit).ToString() }, next } };
		}

		string PageToken() => pageToken != null && SignIn.Account(pageToken) != null ? pageToken : (pageToken = SignIn.Issue(PageId, "pages_manage_posts").access_token);

		/// <summary>
		/// Any valid token may create a live video here, since the granted scopes are never
		/// checked. The Graph API requires the publish_video permission for this call.
		/// </summary>
		Reply CreateVideo(Call call)
		{
			var target = call["id"] == "me" ? UserId : call["id"];
			if (!new[] { UserId, PageId, GroupId, EventId }.Contains(target)) return Error(404, ObjectMissing(target));
			var v = new Video { id = (nextId++).ToString(), Target = target };
			v.StreamKey = $"FB-{v.id}-{Guid.NewGuid().ToString("N").Substring(0, 10)}";
			Videos[v.id] = v;
			Apply(v, call);
			var ingest = $"127.0.0.1:{host.Ingest.Port}/rtmp/{v.StreamKey}";
			return Reply.Json(new { v.id, stream_url = "rtmp://" + ingest, secure_stream_url = "rtmps://" + ingest });
		}

		Reply UpdateVideo(Video v, Call call)
		{
			Apply(v, call);
			if (call["end_live_video"] == "true") v.Ended = true;
			if (call["ad_break_intent"] == "true") v.AdBreakIntent = true;
			if (call["ad_break_time_offset"] != null)
			{
				v.AdBreaks.Add(call["ad_break_time_offset"]);
				v.LastAdBreak = DateTime.UtcNow;
			}
			return Reply.Json(new { v.id });
		}

		/// <summary>The live video's fields a create or update call sets (from its query or form).</summary>
		void Apply(Video v, Call call)
		{
			string Set(string name, string current) => string.IsNullOrEmpty(call[name]) ? current : call[name];
			string Match(string name, string pattern) => call[name] is string value && Regex.Match(value, pattern) is Match m && m.Success ? m.Groups[1].Value : null;
			v.Title = Set("title", v.Title);
			v.Description = Set("description", v.Description);
			v.PlaceId = Set("place", v.PlaceId);
			v.GameId = Set("game_id", v.GameId);
			v.GameName = Match("game_specs", "\"name\"\\s*:\\s*\"([^\"]*)\"") ?? v.GameName;
			v.Privacy = Match("privacy", "\"value\"\\s*:\\s*\"([^\"]*)\"") ?? v.Privacy;
			v.Countries = Match("targeting", "\"countries\"\\s*:\\s*\\[([^\\]]*)\\]")?.Replace("\"", "") ?? v.Countries;
			v.Cover = Match("event_params", "\"cover\"\\s*:\\s*\"([^\"]*)\"") ?? v.Cover;
			var start = Match("event_params", "start_time\"?\\s*:\\s*\"?(\\d+)") ?? call["planned_start_time"];
			if (long.TryParse(start, out var planned)) v.PlannedStart = planned;
			if (call["content_tags"] != null)
				v.Tags = call["content_tags"].Trim('[', ']').Split(',').Select(t => t.Trim('"', ' ')).Where(t => t.Length > 0).ToList();
			var status = call["status"];
			if (status != null) v.Published = status == "LIVE_NOW";
			if (call["is_manual_mode"] == "true") v.ManualMode = v.Published = true;
		}

		/// <summary>
		/// The fields query is ignored here, so a video always comes back whole. Its dates carry
		/// the offset as +00:00, whereas the Graph API writes dates with the offset as +0000,
		/// without the colon.
		/// </summary>
		object VideoJson(Video v, Call call)
		{
			var since = host.Ingest.LiveSince(v.StreamKey);
			var status = Status(v);
			var live = status == "LIVE";
			var ingest = $"{call.IngestAddress}/rtmp/{v.StreamKey}";
			return new
			{
				v.id, title = v.Title, description = v.Description, status, live_views = v.Views, is_manual_mode = v.ManualMode,
				seconds_left = live ? Math.Max(0, TimeLimitSeconds - (int)(DateTime.UtcNow - since.Value).TotalSeconds) : TimeLimitSeconds,
				permalink_url = $"/{v.Target}/videos/{v.id}/", stream_url = "rtmp://" + ingest, secure_stream_url = "rtmps://" + ingest,
				creation_time = v.Created.ToString("yyyy-MM-ddTHH:mm:ss+00:00"),
				planned_start_time = v.PlannedStart.HasValue ? DateTimeOffset.FromUnixTimeSeconds(v.PlannedStart.Value).ToString("yyyy-MM-ddTHH:mm:sszzz") : null,
				video = new
				{
					v.id, content_tags = v.Tags, privacy = new { value = v.Privacy },
					place = v.PlaceId == null ? null : new { id = v.PlaceId, name = Places.TryGetValue(v.PlaceId, out var place) ? place : null },
				},
				ad_break_failure_reason = AdBreakFailure(v, status, since),
				ad_break_config = new
				{
					is_enabled = AdsOnboarded, is_eligible_to_onboard = true, guide_url = host.BaseUrl + "/facebook/help/ad-breaks", onboarding_url = host.BaseUrl + "/facebook/help/onboarding",
					default_ad_break_duration = AdDurationMs, failure_reason_polling_interval = AdPollingMs, preparing_duration = AdPreparingMs,
					viewer_count_threshold = AdViewerThreshold, time_between_ad_breaks_secs = AdBetweenBreaksSecs, first_break_eligible_secs = AdFirstBreakSecs,
				},
			};
		}

		/// <summary>Why an ad break cannot run now ("NONE" when it can).</summary>
		string AdBreakFailure(Video v, string status, DateTime? since)
		{
			var now = DateTime.UtcNow;
			return status != "LIVE" || !host.Ingest.IsLive(v.StreamKey) ? "NOT_LIVE"
				: !AdsOnboarded ? "NOT_ONBOARDED"
				: v.Views < AdViewerThreshold ? "HAS_NOT_REACHED_MIN_VIEWERS_FOR_AD_BREAK"
				: (now - since.Value).TotalSeconds < AdFirstBreakSecs ? "NOT_ENOUGH_TIME_PAST_SINCE_BROADCAST_START"
				: v.LastAdBreak.HasValue && (now - v.LastAdBreak.Value).TotalSeconds < AdBetweenBreaksSecs ? "NOT_ENOUGH_TIME_BETWEEN_LAST_AD_BREAK"
				: "NONE";
		}

		Reply Search(Call call)
		{
			var q = call.Query["q"] ?? "";
			bool Matches(string name) => name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
			switch (call.Query["type"])
			{
				case "adinterest": return Reply.Json(new { data = Tags.Where(t => Matches(t.Value)).Select(t => new { id = t.Key, name = t.Value }) });
				case "game": return Reply.Json(new { data = Games.Where(t => Matches(t.Value)).Select(t => new { id = t.Key, name = t.Value }) });
				case "place": return Reply.Json(new { data = Places.Where(t => Matches(t.Value)).Select(t => new { id = t.Key, name = t.Value, page = new { id = t.Key, name = t.Value } }) });
				case "adgeolocation":
					return Reply.Json(new { data = Countries.Where(c => Matches(c.Value) || c.Key.StartsWith(q, StringComparison.OrdinalIgnoreCase))
						.Select(c => new { country_code = c.Key, name = c.Value, supports_region = true, supports_city = true }) });
				default: return Error(400, "Unsupported search type");
			}
		}

		/// <summary>
		/// Every caller sends this message with HTTP 404. The Graph API answers a missing object
		/// with HTTP 400 and error code 100.
		/// </summary>
		static string ObjectMissing(string id) => $"Unsupported request. Object with ID '{id}' does not exist";

		/// <summary>A Graph error reply.</summary>
		static Reply Error(int status, string message) => Reply.Json(new { error = new { message, type = status == 401 ? "OAuthException" : "GraphMethodException", code = status == 401 ? 190 : 100 } }, status);

		Reply Authorized(Call call, Func<Reply> reply) => SignIn.Account(call.Query["access_token"] ?? call.Bearer) == null ? Error(401, "Invalid OAuth access token.") : reply();
	}
}
