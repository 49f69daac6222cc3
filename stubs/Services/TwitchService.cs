// Stand-in for the Twitch service: its sign-in (OAuth 2) under /twitch/id, its Helix API under
// /twitch/api/helix, its ingest list, locations and client configuration (Enhanced Broadcasting,
// multitrack video) under /twitch/ingest, with one seed account, a partner, that has one channel,
// and one seed channel of the same ingest network that streams with its key only (IVS).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Services
{
	public class TwitchService
	{
		public class Game { public string id; public string name; public string box_art_url = ""; }
		public class Label { public string id; public string name; public string description; }

		public const string ClientId = "placeholder-TwitchClientId";
		public readonly SignIn SignIn = new SignIn(ClientId, "placeholder-TwitchClientSecret");
		public const string UserId = "141981764";
		public const string Login = "twitchstreamer";
		public const string DisplayName = "TwitchStreamer";
		public readonly string StreamKey = "live_" + UserId + "_" + Guid.NewGuid().ToString("N").Substring(0, 20);

		/// <summary>The stream key of the IVS channel (the IVS-ingest add-in's).</summary>
		public readonly string IvsStreamKey = "sk_us-west-2_" + Guid.NewGuid().ToString("N").Substring(0, 24);

		// the channel's information
		public string Title = "";
		public string GameId = "";
		public string Language = "en";
		public List<string> Tags = new List<string>();
		public List<string> Labels = new List<string>();
		public bool IsBrandedContent;

		/// <summary>Viewers of the live stream: each watch request adds one.</summary>
		public int Viewers;

		/// <summary>Ad breaks started: their lengths in seconds.</summary>
		public readonly List<int> Commercials = new List<int>();

		/// <summary>The client configuration requests received, as sent.</summary>
		public readonly List<JObject> ClientConfigurationRequests = new List<JObject>();

		public readonly List<Game> Games = new List<Game>
		{
			new Game { id = "509658", name = "Just Chatting" }, new Game { id = "27471", name = "Minecraft" },
			new Game { id = "26936", name = "Music" }, new Game { id = "33214", name = "Fortnite" },
		};

		public readonly List<Label> ClassificationLabels = new List<Label>
		{
			new Label { id = "DrugsIntoxication", name = "Drugs, Intoxication, or Excessive Tobacco Use", description = "Use of drugs or alcohol" },
			new Label { id = "Gambling", name = "Gambling", description = "Participating in online or in-person gambling" },
			new Label { id = "ProfanityVulgarity", name = "Significant Profanity or Vulgarity", description = "Prolonged and repeated use of obscenities" },
			new Label { id = "SexualThemes", name = "Sexual Themes", description = "Content that focuses on sexualized physical attributes" },
			new Label { id = "ViolentGraphic", name = "Violent and Graphic Depictions", description = "Simulations of realistic violence" },
			new Label { id = "MatureGame", name = "Mature-rated game", description = "Games rated Mature or less suitable for a younger audience" },
		};

		/// <summary>The ingest servers; all lead to the stand-in's ingest port.</summary>
		public readonly List<(int id, string name, int priority)> Ingests = new List<(int, string, int)>
		{
			(24, "US West: San Francisco, CA", 1), (25, "US East: New York, NY", 2), (31, "Europe: Frankfurt, DE", 3),
			(40, "Asia: Tokyo, JP", 4), (52, "South America: Sao Paulo, BR", 5), (67, "Australia: Sydney, AU", 6),
		};

		readonly ServiceHost host;

		/// <summary>Whether a stream with the account's key (with or without the query the encoder adds) is on the ingest.</summary>
		public bool IsLive => IsLiveWith(StreamKey);

		public bool IsLiveWith(string key) => host.Ingest.LiveKeys().Any(k => k.Split('?')[0] == key);

		public TwitchService(ServiceHost host)
		{
			this.host = host;
			const string id = "/twitch/id", api = "/twitch/api/helix", ingest = "/twitch/ingest", ingestApi = ingest + "/api";
			host.AddSetting("TWITCHAPIURL", host.BaseUrl + api + "/");
			host.AddSetting("TWITCHIDURL", host.BaseUrl + id + "/");
			host.AddSetting("TWITCHINGESTURL", host.BaseUrl + ingest + "/");
			host.AddSetting("TWITCHINGESTURL2", host.BaseUrl + ingest + "/");
			host.AddSetting("TWITCHRTMPURL", $"rtmp://127.0.0.1:{host.Ingest.Port}/app");
			host.AddSetting("JALROFENINGESTURL", host.BaseUrl + ingestApi + "/v2/ingests");
			host.AddSetting("JALROFENCLIENTCONFIGURL", host.BaseUrl + ingestApi + "/v3/GetClientConfiguration");
			host.Map("GET", id + "/oauth2/authorize", call => SignIn.Authorize(call, Login));
			host.Map("POST", id + "/oauth2/token", IssueToken);
			host.Map("GET", id + "/oauth2/validate", call =>
			{
				var token = SignIn.Find(call.Bearer);
				if (token == null || !token.IsValid) return Error(401, "Unauthorized", "invalid access token");
				return Reply.Json(new { client_id = ClientId, login = Login, scopes = Scopes(token), user_id = UserId, expires_in = (int)(token.Expires - DateTime.UtcNow).TotalSeconds });
			});
			// Only a login query that matches the seed account returns it, and no query gives an
			// empty list, while Helix then returns the user of the access token and also accepts
			// id queries.
			host.Map("GET", api + "/users", call => Helix(call, () =>
				Reply.Json(new { data = call.Query["login"] == Login ? new[] { new { id = UserId, login = Login, display_name = DisplayName, broadcaster_type = "partner" } } : new object[0] })));
			host.Map("GET", api + "/channels", call => Helix(call, () => Reply.Json(new { data = call.Query["broadcaster_id"] == UserId ? new[] { Channel() } : new object[0] })));
			host.Map("PATCH", api + "/channels", call => Helix(call, () => PatchChannel(call)));
			host.Map("GET", api + "/streams/key", call => Helix(call, () =>
				call.Query["broadcaster_id"] == UserId ? Reply.Json(new { data = new[] { new { stream_key = StreamKey } } }) : Error(403, "Forbidden", "The ID in broadcaster_id must match the user ID found in the request's OAuth token.")));
			host.Map("GET", api + "/streams", call => Helix(call, () =>
				Reply.Json(new { data = IsLive && call.Query["user_id"] == UserId ? new[] { new { user_id = UserId, user_login = Login, game_id = GameId, title = Title, viewer_count = Viewers } } : new object[0] })));
			// Only id queries are matched here, while Helix also looks up games by name and IGDB
			// id.
			host.Map("GET", api + "/games", call => Helix(call, () =>
				Reply.Json(new { data = Games.Where(g => (call.Query.GetValues("id") ?? new string[0]).Contains(g.id)) })));
			host.Map("GET", api + "/search/categories", call => Helix(call, () =>
				Reply.Json(new { data = Games.Where(g => g.name.IndexOf(call.Query["query"] ?? "", StringComparison.OrdinalIgnoreCase) >= 0) })));
			host.Map("GET", api + "/content_classification_labels", call => Helix(call, () => Reply.Json(new { data = ClassificationLabels })));
			host.Map("POST", api + "/channels/commercial", call => Helix(call, () =>
			{
				if (call.Form["broadcaster_id"] != UserId) return Error(403, "Forbidden", "The ID in broadcaster_id must match the user ID found in the request's OAuth token.");
				if (!IsLive) return Error(400, "Bad Request", "To start a commercial, the broadcaster must be streaming live.");
				var length = Math.Min(180, int.TryParse(call.Form["length"], out var l) ? l : 30);
				Commercials.Add(length);
				return Reply.Json(new { length, message = "", retry_after = 480 });
			}));
			host.Map("GET", "/twitch/watch/(?<login>[^/]+)", call =>
			{
				if (call["login"] != Login || !IsLive) return Reply.Error(404, "not live");
				Viewers++;
				return Reply.Html($"<p>Watching {DisplayName}</p>");
			});
			host.Map("GET", ingestApi + "/v2/ingests", call => Reply.Json(new
			{
				ingests = Ingests.Select(i => new
				{
					_id = i.id, availability = 1.0, @default = false, name = i.name, priority = i.priority,
					url_template = $"rtmp://{call.IngestAddress}/app/{{stream_key}}",
					url_template_secure = $"rtmps://{call.IngestAddress}/app/{{stream_key}}",
				}),
			}));
			host.Map("POST", ingestApi + "/v3/GetClientConfiguration", ClientConfiguration);
			host.Map("GET", ingest + "/locations", call => new Reply
			{
				ContentType = "text/xml",
				Body = new System.Xml.Linq.XElement("config", new System.Xml.Linq.XElement("locations", new System.Xml.Linq.XAttribute("url", call.BaseUrl + call.Path),
					Ingests.Select(i => new System.Xml.Linq.XElement("location", new System.Xml.Linq.XAttribute("name", i.name), new System.Xml.Linq.XAttribute("url", $"rtmps://{call.IngestAddress}/app/"))))).ToString(),
			});
		}

		static List<string> Scopes(Token token) => (token.scope ?? "").Split(new[] { ' ', '+' }, StringSplitOptions.RemoveEmptyEntries).ToList();

		static Reply Error(int status, string error, string message) => Reply.Json(new { error, status, message }, status);

		object Channel() => new
		{
			broadcaster_id = UserId, broadcaster_login = Login, broadcaster_name = DisplayName, broadcaster_language = Language,
			game_id = GameId, game_name = Games.FirstOrDefault(g => g.id == GameId)?.name ?? "", title = Title, delay = 0,
			tags = Tags, content_classification_labels = Labels, is_branded_content = IsBrandedContent,
		};

		Reply PatchChannel(Call call)
		{
			if (call.Query["broadcaster_id"] != UserId) return Error(403, "Forbidden", "The ID in broadcaster_id must match the user ID found in the request's OAuth token.");
			var body = call.Json;
			var language = (string)body["broadcaster_language"];
			if (!string.IsNullOrEmpty(language) && language != "other" && !System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.NeutralCultures).Any(c => c.TwoLetterISOLanguageName == language))
				return Error(400, "Bad Request", "The specified locale is invalid");
			var gameId = (string)body["game_id"];
			// An id of "0" is refused here, while Helix takes "0", like an empty string, to unset
			// the game.
			if (!string.IsNullOrEmpty(gameId) && Games.All(g => g.id != gameId)) return Error(400, "Bad Request", "The game_id is not valid");
			var labels = body["content_classification_labels"] as JArray ?? new JArray();
			if (labels.Any(l => (string)l["id"] == "MatureGame" || ClassificationLabels.All(c => c.id != (string)l["id"])))
				return Error(400, "Bad Request", "ContentClassificationLabels label provided is not editable by the caller");
			if (body["title"] != null) Title = (string)body["title"];
			if (gameId != null) GameId = gameId;
			if (!string.IsNullOrEmpty(language)) Language = language;
			// Tags are stored as sent, with no check, while Helix allows at most 10 tags of up to
			// 25 characters each.
			if (body["tags"] is JArray tags) Tags = tags.Select(t => (string)t).ToList();
			if (body["is_branded_content"] != null) IsBrandedContent = (bool)body["is_branded_content"];
			foreach (var label in labels)
			{
				Labels.Remove((string)label["id"]);
				if ((bool)label["is_enabled"]) Labels.Add((string)label["id"]);
			}
			return Reply.NoContent();
		}

		Reply IssueToken(Call call)
		{
			if (!SignIn.IsClient(call.Form["client_id"], call.Form["client_secret"])) return Error(400, "Bad Request", "invalid client");
			var token = SignIn.Grant(call.Form);
			if (token == null) return Error(400, "Bad Request", "Invalid authorization code");
			return Reply.Json(new { token.access_token, token.refresh_token, token.expires_in, scope = Scopes(token), token_type = "bearer" });
		}

		/// <summary>A Helix call: the application's client id and a valid token of the account.</summary>
		Reply Helix(Call call, Func<Reply> reply)
		{
			if (call.Headers["Client-ID"] != ClientId) return Error(401, "Unauthorized", "Client ID and OAuth token do not match");
			return SignIn.Account(call.Bearer) == null ? Error(401, "Unauthorized", "Invalid OAuth token") : reply();
		}

		/// <summary>
		/// The encoder tracks for the request: a ladder from the canvas down (at most the tracks asked for, and within
		/// the bitrate asked for), for the first graphics adapter's encoder, with the ingest endpoints and the key to send.
		/// </summary>
		Reply ClientConfiguration(Call call)
		{
			var request = call.Json;
			lock (ClientConfigurationRequests) ClientConfigurationRequests.Add(request);
			var key = (string)request["authentication"];
			if (key != StreamKey && key != IvsStreamKey)
				return Reply.Json(new { status = new { result = "error", html_en_us = "<p>The stream key is not valid.</p>" } });
			var vendor = request["capabilities"]?["gpu"]?.Select(g => (int?)g["vendor_id"]).FirstOrDefault();
			var type = vendor == 0x10DE ? "obs_nvenc_h264_tex" : vendor == 0x1002 ? "h264_texture_amf" : null;
			if (type == null)
				return Reply.Json(new { status = new { result = "error", html_en_us = "<p>No graphics adapter with a supported encoder.</p>" } });
			var prefs = request["preferences"];
			var canvas = prefs?["canvases"]?.FirstOrDefault() ?? prefs;
			int width = (int?)canvas?["width"] ?? 0, height = (int?)canvas?["height"] ?? 0;
			int num = (int?)canvas?["framerate"]?["numerator"] ?? 0, den = (int?)canvas?["framerate"]?["denominator"] ?? 0;
			if (width <= 0 || height <= 0 || num <= 0 || den <= 0)
				return Reply.Json(new { status = new { result = "error", html_en_us = "<p>The canvas is not valid.</p>" } });
			var maxTracks = (int?)prefs["maximum_video_tracks"] ?? 3;
			var maxBitrate = (int?)prefs["maximum_aggregate_bitrate"] ?? (int?)prefs["maximum_streaming_bandwidth"] ?? int.MaxValue;
			var tracks = new List<object>();
			var total = 0;
			foreach (var h in new[] { height, 720, 480, 360 }.Where(h => h <= height).Distinct())
			{
				var w = width * h / height / 2 * 2;
				var bitrate = (int)((long)w * h * num / den / 20000);
				if (tracks.Count == maxTracks || total + bitrate > maxBitrate) break;
				total += bitrate;
				tracks.Add(new
				{
					type, width = w, height = h, framerate = new { numerator = num, denominator = den }, canvas_index = 0,
					settings = new { rate_control = "CBR", bitrate, keyint_sec = 2, profile = "high", preset = "p5", preset2 = "p5", tune = "hq", adaptive_quantization = false, psycho_aq = false, bf = 2, lookahead = false },
				});
			}
			if (tracks.Count == 0)
				return Reply.Json(new { status = new { result = "error", html_en_us = "<p>The bitrate asked for is too low.</p>" } });
			return Reply.Json(new
			{
				meta = new { service = "IVS", schema_version = (string)request["schema_version"], config_id = Guid.NewGuid() },
				ingest_endpoints = new[]
				{
					new { protocol = "RTMP", url_template = $"rtmp://{call.IngestAddress}/app/{{stream_key}}", authentication = key },
					new { protocol = "RTMPS", url_template = $"rtmps://{call.IngestAddress}/app/{{stream_key}}", authentication = key },
				},
				encoder_configurations = tracks,
				audio_configurations = new { live = new[] { new { codec = "aac", track_id = 1, channels = 2, settings = new { bitrate = 160 } } } },
			});
		}
	}
}
