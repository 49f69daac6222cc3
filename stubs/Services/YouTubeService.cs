// Stand-in for YouTube: Google's sign-in (/google/o/oauth2: authorize, token; /google/oauth2/v2/
// userinfo), the YouTube Data API v3 calls the YouTube Live add-in makes (/youtube/v3: channels,
// liveBroadcasts with bind and transition, liveStreams, videos, videoCategories; the thumbnail upload
// under /youtube/upload/v3) and a watch page (/youtube/watch?v=ID) that counts a viewer. One seed
// account whose channel has its default (persistent) broadcast bound to a reusable stream. A
// stream is active while the host's ingest connection with its key is open.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Services
{
	public class YouTubeService
	{
		public class Broadcast
		{
			public string Id, Title, Description, Privacy, LifeCycle = "created", BoundStreamId, LatencyPreference = "normal", Projection = "rectangular",
				ClosedCaptionsType = "closedCaptionsDisabled", CategoryId = "22", Thumbnail, ThumbnailType;
			public DateTime PublishedAt = DateTime.UtcNow, ScheduledStart = DateTime.UtcNow;
			public DateTime? ScheduledEnd;
			public bool EnableDvr = true, MonitorStream = true, IsDefault;
			public List<string> Tags = new List<string>();
			/// <summary>The states the broadcast was moved to, in order.</summary>
			public List<string> Transitions = new List<string>();
			/// <summary>Viewers of the live broadcast: each watch request adds one.</summary>
			public int Viewers;
		}

		public class Stream
		{
			public string Id, Title, Description, IngestionType = "rtmp", Resolution = "variable", FrameRate = "variable", Key, Passphrase;
			public DateTime PublishedAt = DateTime.UtcNow;
		}

		public readonly SignIn SignIn = new SignIn("placeholder-YouTubeClientId_New", "placeholder-YouTubeclientSecret_New");
		public const string Account = "ytstreamer@example.invalid";
		public const string DisplayName = "YT Streamer";
		public readonly string ChannelId = "UC" + NewId(22);
		public readonly List<Broadcast> Broadcasts = new List<Broadcast>();
		public readonly List<Stream> Streams = new List<Stream>();

		/// <summary>The video categories (id, title, whether a video may take it).</summary>
		public readonly List<(string id, string title, bool assignable)> Categories = new List<(string, string, bool)>
		{
			("1", "Film & Animation", true), ("10", "Music", true), ("18", "Short Movies", false), ("20", "Gaming", true),
			("22", "People & Blogs", true), ("24", "Entertainment", true), ("28", "Science & Technology", true),
		};

		readonly ServiceHost host;

		public bool IsActive(Stream stream) => stream != null && host.Ingest.IsLive(stream.Key);

		public YouTubeService(ServiceHost host)
		{
			this.host = host;
			var stream = new Stream { Id = NewId(24), Title = "Default stream key", Key = NewKey() };
			Streams.Add(stream);
			Broadcasts.Add(new Broadcast { Id = NewId(11), Title = DisplayName + " live", Description = "", Privacy = "public", IsDefault = true, LifeCycle = "ready", BoundStreamId = stream.Id });

			const string oauth = "/google/o/oauth2", userInfo = "/google/oauth2/v2/userinfo", api = "/youtube/v3", upload = "/youtube/upload/v3";
			host.AddSetting("GOOGLEAUTHURL", host.BaseUrl + oauth + "/auth");
			host.AddSetting("GOOGLETOKENURL", host.BaseUrl + oauth + "/token");
			host.AddSetting("GOOGLEUSERINFOURL", host.BaseUrl + userInfo);
			host.AddSetting("YOUTUBEAPIURL", host.BaseUrl + api + "/");
			host.AddSetting("YOUTUBEUPLOADURL", host.BaseUrl + upload + "/");
			host.Map("GET", oauth + "/auth", call => SignIn.Authorize(call, Account));
			host.Map("POST", oauth + "/token", IssueToken);
			// The id is built from the channel id's length, so it is the same fixed text ("124")
			// for every call, while Google gives the signed-in account's own numeric id.
			host.Map("GET", userInfo, call => Authorized(call, () => Reply.Json(new { id = "1" + ChannelId.Length, email = Account, name = DisplayName })));
			// Only mine=true finds the channel; any other filter, such as an id, gives an empty
			// list here, unlike YouTube, which looks the channel up.
			host.Map("GET", api + "/channels", call => Authorized(call, () => List(call["mine"] == "true" ? new[] { new JObject { ["id"] = ChannelId, ["snippet"] = new JObject { ["title"] = DisplayName } } } : new JObject[0])));
			host.Map("GET", api + "/liveBroadcasts", call => Authorized(call, () => List(FindBroadcasts(call).Select(b => ToJson(b)))));
			host.Map("POST", api + "/liveBroadcasts", call => Authorized(call, () =>
			{
				var broadcast = new Broadcast { Id = NewId(11) };
				var error = Update(broadcast, call.Json);
				if (error != null) return error;
				Broadcasts.Add(broadcast);
				return Reply.Json(ToJson(broadcast));
			}));
			host.Map("PUT", api + "/liveBroadcasts", call => Authorized(call, () =>
			{
				var broadcast = Broadcasts.FirstOrDefault(b => b.Id == (string)call.Json["id"]);
				return broadcast == null ? Error(404, "liveBroadcastNotFound", "Broadcast not found") : Update(broadcast, call.Json) ?? Reply.Json(ToJson(broadcast));
			}));
			host.Map("POST", api + "/liveBroadcasts/bind", call => Authorized(call, () =>
			{
				var broadcast = Broadcasts.FirstOrDefault(b => b.Id == call["id"]);
				if (broadcast == null) return Error(404, "liveBroadcastNotFound", "Broadcast not found");
				if (Streams.All(s => s.Id != call["streamId"])) return Error(404, "liveStreamNotFound", "Stream not found");
				broadcast.BoundStreamId = call["streamId"];
				if (broadcast.LifeCycle == "created") broadcast.LifeCycle = "ready";
				return Reply.Json(ToJson(broadcast));
			}));
			host.Map("POST", api + "/liveBroadcasts/transition", call => Authorized(call, () => Transition(call)));
			host.Map("GET", api + "/liveStreams", call => Authorized(call, () =>
			{
				var ids = (call["id"] ?? "").Split(',');
				return List(Streams.Where(s => call["mine"] == "true" || ids.Contains(s.Id)).Select(s => ToJson(s, call)));
			}));
			host.Map("POST", api + "/liveStreams", call => Authorized(call, () =>
			{
				var body = call.Json;
				var title = (string)body["snippet"]?["title"];
				var type = (string)body["cdn"]?["ingestionType"];
				if (string.IsNullOrEmpty(title)) return Error(400, "titleRequired", "The stream needs a title");
				if (type != "rtmp" && type != "srt") return Error(400, "invalidIngestionType", "Unknown ingestion type");
				var stream = new Stream
				{
					Id = NewId(24), Title = title, Description = (string)body["snippet"]?["description"], IngestionType = type, Key = NewKey(),
					Resolution = (string)body["cdn"]?["resolution"] ?? "variable", FrameRate = (string)body["cdn"]?["frameRate"] ?? "variable",
					Passphrase = type == "srt" ? NewId(16) : null,
				};
				Streams.Add(stream);
				return Reply.Json(ToJson(stream, call));
			}));
			host.Map("DELETE", api + "/liveStreams", call => Authorized(call, () =>
			{
				var stream = Streams.FirstOrDefault(s => s.Id == call["id"]);
				if (stream == null) return Error(404, "liveStreamNotFound", "Stream not found");
				Streams.Remove(stream);
				return Reply.NoContent();
			}));
			host.Map("GET", api + "/videos", call => Authorized(call, () =>
			{
				var ids = (call["id"] ?? "").Split(',');
				// Each video carries only its snippet and, while live, concurrentViewers; YouTube
				// also gives start and end times under liveStreamingDetails and more parts.
				return List(Broadcasts.Where(b => ids.Contains(b.Id)).Select(b => new JObject
				{
					["id"] = b.Id,
					["snippet"] = new JObject { ["title"] = b.Title, ["description"] = b.Description, ["categoryId"] = b.CategoryId, ["tags"] = new JArray(b.Tags) },
					["liveStreamingDetails"] = LifeCycle(b) == "live" ? new JObject { ["concurrentViewers"] = b.Viewers.ToString() } : new JObject(),
				}));
			}));
			host.Map("PUT", api + "/videos", call => Authorized(call, () =>
			{
				var broadcast = Broadcasts.FirstOrDefault(b => b.Id == (string)call.Json["id"]);
				var snippet = call.Json["snippet"];
				if (broadcast == null) return Error(404, "videoNotFound", "Video not found");
				var category = (string)snippet?["categoryId"];
				if (string.IsNullOrEmpty(category) || !Categories.Any(c => c.id == category && c.assignable)) return Error(400, "invalidCategoryId", "The category cannot be used");
				broadcast.CategoryId = category;
				broadcast.Title = (string)snippet["title"] ?? broadcast.Title;
				broadcast.Description = (string)snippet["description"] ?? broadcast.Description;
				broadcast.Tags = snippet["tags"]?.ToObject<List<string>>() ?? new List<string>();
				return Reply.Json(new { id = broadcast.Id });
			}));
			host.Map("POST", upload + "/thumbnails/set", call => Authorized(call, () =>
			{
				var broadcast = Broadcasts.FirstOrDefault(b => b.Id == call["videoId"]);
				if (broadcast == null) return Error(404, "videoNotFound", "Video not found");
				if (string.IsNullOrEmpty(call.Body)) return Error(400, "mediaBodyRequired", "No image");
				broadcast.Thumbnail = call.Body;
				broadcast.ThumbnailType = call.Headers["Content-Type"];
				return Reply.Json(new { items = new[] { new { @default = new { url = $"{call.BaseUrl}/youtube/thumbnails/{broadcast.Id}" } } } });
			}));
			host.Map("GET", api + "/videoCategories", call => Authorized(call, () =>
				List(Categories.Select(c => new JObject { ["id"] = c.id, ["snippet"] = new JObject { ["title"] = c.title, ["assignable"] = c.assignable } }))));
			host.Map("GET", "/youtube/watch", call =>
			{
				var broadcast = Broadcasts.FirstOrDefault(b => b.Id == call["v"]);
				// A broadcast that is not live gets a 404 here, while YouTube's watch page also
				// shows videos that are not live.
				if (broadcast == null || LifeCycle(broadcast) != "live") return Reply.Error(404, "not live");
				// Each request adds one viewer and none is ever taken off, so concurrentViewers
				// only grows here, unlike YouTube, where it counts the viewers watching at that
				// moment.
				broadcast.Viewers++;
				return Reply.Html($"<p>Watching {broadcast.Title}</p>");
			});
		}

		/// <summary>The broadcast's state: the default broadcast is live while its stream is active.</summary>
		public string LifeCycle(Broadcast b) => b.IsDefault ? (IsActive(StreamOf(b)) ? "live" : "ready") : b.LifeCycle;

		public Stream StreamOf(Broadcast b) => Streams.FirstOrDefault(s => s.Id == b.BoundStreamId);

		IEnumerable<Broadcast> FindBroadcasts(Call call)
		{
			if (call["id"] != null)
				return Broadcasts.Where(b => call["id"].Split(',').Contains(b.Id));
			var type = call["broadcastType"] ?? "event";
			var status = call["broadcastStatus"] ?? "all";
			bool HasStatus(string state) => status == "upcoming" ? state == "created" || state == "ready"
				: status == "active" ? state == "testing" || state == "live" : state == "complete";
			return Broadcasts.Where(b => type == "all" || (type == "persistent") == b.IsDefault).Where(b => status == "all" || HasStatus(LifeCycle(b)));
		}

		/// <summary>Sets a broadcast from an insert or update body; an error reply when it is not acceptable.</summary>
		Reply Update(Broadcast b, JObject body)
		{
			var snippet = body["snippet"];
			var title = (string)snippet?["title"];
			if (string.IsNullOrEmpty(title)) return Error(400, "titleRequired", "The broadcast needs a title");
			if (snippet["scheduledStartTime"] == null) return Error(400, "scheduledStartTimeRequired", "The broadcast needs a start time");
			var privacy = (string)body["status"]?["privacyStatus"] ?? b.Privacy ?? "private";
			if (!new[] { "public", "unlisted", "private" }.Contains(privacy)) return Error(400, "invalidPrivacyStatus", "Unknown privacy");
			b.Title = title;
			b.Description = (string)snippet["description"] ?? "";
			b.ScheduledStart = (DateTime)snippet["scheduledStartTime"];
			b.ScheduledEnd = (DateTime?)snippet["scheduledEndTime"];
			b.Privacy = privacy;
			var details = body["contentDetails"];
			if (details != null)
			{
				b.EnableDvr = (bool?)details["enableDvr"] ?? b.EnableDvr;
				b.LatencyPreference = (string)details["latencyPreference"] ?? b.LatencyPreference;
				b.Projection = (string)details["projection"] ?? b.Projection;
				b.ClosedCaptionsType = (string)details["closedCaptionsType"] ?? b.ClosedCaptionsType;
				b.MonitorStream = (bool?)details["monitorStream"]?["enableMonitorStream"] ?? b.MonitorStream;
			}
			return null;
		}

		/// <summary>
		/// Moves a broadcast on: testing from ready (with its monitor stream on), live from testing (or from ready without a
		/// monitor stream), both only while its stream is active; complete from testing or live. The default broadcast does not move.
		/// </summary>
		Reply Transition(Call call)
		{
			var b = Broadcasts.FirstOrDefault(x => x.Id == call["id"]);
			if (b == null) return Error(404, "liveBroadcastNotFound", "Broadcast not found");
			var to = call["broadcastStatus"];
			var from = LifeCycle(b);
			if (from == to) return Error(403, "redundantTransition", "The broadcast is " + from + " already");
			var allowed = !b.IsDefault && (to == "testing" ? from == "ready" && b.MonitorStream
				: to == "live" ? from == "testing" || (from == "ready" && !b.MonitorStream)
				: to == "complete" && (from == "testing" || from == "live"));
			if (!allowed) return Error(403, "invalidTransition", $"A broadcast cannot go from {from} to {to}");
			if (to != "complete" && !IsActive(StreamOf(b))) return Error(403, "errorStreamInactive", "The stream is not active");
			b.LifeCycle = to;
			b.Transitions.Add(to);
			return Reply.Json(ToJson(b));
		}

		JObject ToJson(Broadcast b)
		{
			var snippet = new JObject
			{
				["title"] = b.Title, ["description"] = b.Description, ["channelId"] = ChannelId, ["isDefaultBroadcast"] = b.IsDefault,
				["publishedAt"] = Time(b.PublishedAt), ["scheduledStartTime"] = Time(b.ScheduledStart),
			};
			if (b.ScheduledEnd.HasValue) snippet["scheduledEndTime"] = Time(b.ScheduledEnd.Value);
			// recordFromStart is always reported as true and is never read from a request, while
			// YouTube reports the broadcast's own setting.
			return new JObject
			{
				["id"] = b.Id,
				["snippet"] = snippet,
				["status"] = new JObject { ["lifeCycleStatus"] = LifeCycle(b), ["privacyStatus"] = b.Privacy },
				["contentDetails"] = new JObject
				{
					["boundStreamId"] = b.BoundStreamId, ["enableDvr"] = b.EnableDvr, ["recordFromStart"] = true, ["monitorStream"] = new JObject { ["enableMonitorStream"] = b.MonitorStream },
					["projection"] = b.Projection, ["latencyPreference"] = b.LatencyPreference, ["closedCaptionsType"] = b.ClosedCaptionsType,
				},
			};
		}

		JObject ToJson(Stream s, Call call)
		{
			var address = call.IngestAddress;
			var info = s.IngestionType == "srt"
				? new JObject { ["streamName"] = s.Key, ["ingestionAddress"] = $"srt://{address}", ["backupIngestionAddress"] = $"srt://{address}", ["passphrase"] = s.Passphrase }
				: new JObject
				{
					["streamName"] = s.Key, ["ingestionAddress"] = $"rtmp://{address}/live2", ["backupIngestionAddress"] = $"rtmp://{address}/live2?backup=1",
					["rtmpsIngestionAddress"] = $"rtmps://{address}/live2", ["rtmpsBackupIngestionAddress"] = $"rtmps://{address}/live2?backup=1",
				};
			return new JObject
			{
				["id"] = s.Id,
				["snippet"] = new JObject { ["title"] = s.Title, ["description"] = s.Description, ["publishedAt"] = Time(s.PublishedAt) },
				["cdn"] = new JObject { ["ingestionType"] = s.IngestionType, ["resolution"] = s.Resolution, ["frameRate"] = s.FrameRate, ["ingestionInfo"] = info },
				["status"] = new JObject { ["streamStatus"] = IsActive(s) ? "active" : "ready" },
			};
		}

		Reply IssueToken(Call call)
		{
			if (!SignIn.IsClient(call.Form["client_id"], call.Form["client_secret"])) return Reply.Json(new { error = "invalid_client" }, 401);
			var token = SignIn.Grant(call.Form);
			if (token == null) return Reply.Json(new { error = "invalid_grant" }, 400);
			return Reply.Json(new { token.access_token, token.token_type, token.expires_in, token.refresh_token, token.scope });
		}

		Reply Authorized(Call call, Func<Reply> reply) => SignIn.Account(call.Bearer) == null ? Error(401, "authError", "Invalid Credentials") : reply();

		static Reply List(IEnumerable<JObject> items) => Reply.Json(new JObject { ["items"] = new JArray(items) });

		/// <summary>An error answer as the Google APIs give it.</summary>
		static Reply Error(int status, string reason, string message) =>
			Reply.Json(new { error = new { code = status, message, errors = new[] { new { domain = "youtube", reason, message } } } }, status);

		static string Time(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

		static readonly Random random = new Random();

		static string NewId(int length)
		{
			const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
			lock (random) return new string(Enumerable.Range(0, length).Select(_ => chars[random.Next(chars.Length)]).ToArray());
		}

		static string NewKey() => string.Join("-", Enumerable.Range(0, 5).Select(_ => NewId(4).ToLowerInvariant()));
	}
}
