// Stand-in for the Vimeo service: its sign-in (OAuth; the client's credentials in Basic auth) and the
// parts of its web API the add-in calls, under /vimeo: the user, the user's teams, and the live events
// of an owner with their RTMP(S)/SRT ingest, on the ingest listener. One seed account, with a live
// subscription and one team (its own, as owner); a test may take the subscription away or change the
// account's role on the team.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Services
{
	public class VimeoService
	{
		public class LiveEvent
		{
			public long Id, Owner;
			public string Title, StreamTitle, Key, Passphrase;
			public bool AutomaticallyTitleStream, AutoStop, Public, SrtEncrypted, Ended, Deleted;
		}

		public readonly SignIn SignIn = new SignIn("placeholder-VimeoClientId", "placeholder-VimeoClientSecret");
		public const long UserId = 2001;
		public const string UserName = "Vimeo Streamer";
		/// <summary>Whether the seed account has a live subscription.</summary>
		public bool HasLiveSubscription = true;
		/// <summary>The seed account's role on its team (Owner, Admin and Contributor Plus may create live events).</summary>
		public string TeamRole = "Owner";
		public readonly List<LiveEvent> Events = new List<LiveEvent>();
		long nextEventId = 700001;

		readonly ServiceHost host;

		public VimeoService(ServiceHost host)
		{
			this.host = host;
			const string root = "/vimeo", events = root + "/users/(?<owner>\\d+)/live_events";
			host.AddSetting("VIMEOAPIURL", host.BaseUrl + root);
			host.Map("GET", root + "/oauth/authorize", call => SignIn.Authorize(call, UserId.ToString()));
			host.Map("POST", root + "/oauth/access_token", IssueToken);
			host.Map("GET", root + "/oauth/verify", call => Authorized(call, () => Reply.Json(new { access_token = call.Bearer, user = User(call, UserId) })));
			host.Map("GET", root + "/me", call => Authorized(call, () => Reply.Json(User(call, UserId))));
			host.Map("GET", root + "/users/(?<id>\\d+)", call => Authorized(call, () => call["id"] == UserId.ToString() ? Reply.Json(User(call, UserId)) : NotFound()));
			host.Map("GET", root + "/users/(?<id>\\d+)/teams", call => Authorized(call, () =>
				call["id"] != UserId.ToString() ? NotFound() : Reply.Json(new
				{
					total = 1, page = 1, per_page = 25,
					data = new[] { new { user_role = TeamRole, untranslated_user_role = TeamRole, team_data = new { id = 51, owner_id = UserId }, owner = User(call, UserId) } },
				})));
			host.Map("POST", events, call => Authorized(call, () => CanCreateLive(call) ?? Create(call)));
			// The list has no paging fields here, unlike Vimeo's list responses, which carry
			// total, page, per_page and paging.
			host.Map("GET", events, call => Authorized(call, () => Reply.Json(new { data = Of(call).Where(e => !e.Deleted).Select(e => Json(call, e)) })));
			host.Map("GET", events + "/(?<id>\\d+)/?", call => Authorized(call, () => Find(call) is LiveEvent e ? Reply.Json(Json(call, e)) : NotFound()));
			host.Map("PATCH", events + "/(?<id>\\d+)", call => Authorized(call, () => Find(call) is LiveEvent e ? Reply.Json(Json(call, Edit(e, call.Json))) : NotFound()));
			host.Map("DELETE", events + "/(?<id>\\d+)", call => Authorized(call, () =>
			{
				if (!(Find(call) is LiveEvent e)) return NotFound();
				e.Deleted = true;
				return Reply.NoContent();
			}));
			host.Map("POST", events + "/(?<id>\\d+)/end", call => Authorized(call, () =>
			{
				if (!(Find(call) is LiveEvent e)) return NotFound();
				e.Ended = true;
				return Reply.Json(new { uri = $"/videos/{e.Id}", name = e.StreamTitle ?? e.Title, link = Link(call, e) });
			}));
		}

		/// <summary>Whether the event's stream key is live on the ingest.</summary>
		public bool IsLive(LiveEvent e) => host.Ingest.IsLive(e.Key);

		object User(Call call, long id) => new
		{
			uri = $"/users/{id}", name = UserName, account = HasLiveSubscription ? "live_premium" : "basic",
			link = $"{call.BaseUrl}/vimeo/user{id}", capabilities = new { hasLiveSubscription = HasLiveSubscription },
		};

		IEnumerable<LiveEvent> Of(Call call) => Events.Where(e => e.Owner.ToString() == call["owner"]);

		LiveEvent Find(Call call) => Of(call).FirstOrDefault(e => !e.Deleted && e.Id.ToString() == call["id"]);

		/// <summary>Null when the caller may create live events for the owner, else the service's refusal.</summary>
		Reply CanCreateLive(Call call)
		{
			if (call["owner"] != UserId.ToString()) return NotFound();
			if (!HasLiveSubscription) return Reply.Json(new { error = "This account needs a live subscription to create live events.", error_code = 3410 }, 403);
			if (!new[] { "Owner", "Admin", "Contributor Plus" }.Contains(TeamRole)) return Reply.Json(new { error = "Your role on this team cannot create live events.", error_code = 3411 }, 403);
			return null;
		}

		Reply Create(Call call)
		{
			var body = call.Json;
			var e = new LiveEvent
			{
				Id = nextEventId++, Owner = UserId, Key = "vimeo_" + Guid.NewGuid().ToString("N").Substring(0, 16),
				Public = (string)body["stream_privacy"]?["view"] == "anybody", AutoStop = (bool?)body["streaming_auto_stop"] ?? true,
			};
			Events.Add(Edit(e, body));
			e.Title = e.Title ?? $"Live event {e.Id}";
			return Reply.Json(Json(call, e), 201);
		}

		static LiveEvent Edit(LiveEvent e, JObject body)
		{
			if (body["title"] != null) e.Title = (string)body["title"];
			if (body["streaming_auto_stop"] != null) e.AutoStop = (bool)body["streaming_auto_stop"];
			if (body["automatically_title_stream"] != null) e.AutomaticallyTitleStream = (bool)body["automatically_title_stream"];
			e.StreamTitle = e.AutomaticallyTitleStream ? null : (string)body["stream_title"] ?? e.StreamTitle;
			if (body["srt_encryption_enabled"] != null) e.SrtEncrypted = (bool)body["srt_encryption_enabled"];
			e.Passphrase = e.SrtEncrypted ? e.Passphrase ?? Guid.NewGuid().ToString("N").Substring(0, 16) : null;
			return e;
		}

		string Link(Call call, LiveEvent e) => $"{call.BaseUrl}/vimeo/event/{e.Id}";

		object Json(Call call, LiveEvent e) => new
		{
			uri = $"/users/{e.Owner}/live_events/{e.Id}", link = Link(call, e), title = e.Title, stream_title = e.StreamTitle,
			rtmps_link = $"rtmps://{call.IngestAddress}/live", rtmp_link = $"rtmp://{call.IngestAddress}/live", srt_link = $"srt://{call.IngestAddress}",
			stream_key = e.Key, srt_encryption_enabled = e.SrtEncrypted, srt_passphrase = e.Passphrase,
			streamable_clip = new { link = $"{call.BaseUrl}/vimeo/video/{e.Id}" },
			stream_privacy = new { view = e.Public ? "anybody" : "nobody" },
		};

		Reply IssueToken(Call call)
		{
			var basic = (call.Headers["Authorization"] ?? "").Split(' ');
			var client = basic.Length == 2 && basic[0].Equals("basic", StringComparison.OrdinalIgnoreCase) ? Encoding.UTF8.GetString(Convert.FromBase64String(basic[1])).Split(':') : new string[0];
			if (client.Length != 2 || !SignIn.IsClient(client[0], client[1])) return Reply.Error(401, "invalid_client");
			var token = call.Form["grant_type"] == "authorization_code" ? SignIn.Exchange(call.Form["code"]) : null;
			if (token == null) return Reply.Error(400, "invalid_grant");
			return Reply.Json(new { token.access_token, token_type = "bearer", token.scope, user = User(call, UserId) });
		}

		static Reply NotFound() => Reply.Json(new { error = "The requested resource couldn't be found.", error_code = 5000 }, 404);

		Reply Authorized(Call call, Func<Reply> reply) => SignIn.Account(call.Bearer) == null ? Reply.Json(new { error = "A valid user token must be passed.", error_code = 8003 }, 401) : reply();
	}
}
