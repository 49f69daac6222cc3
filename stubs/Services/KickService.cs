// Stand-in for the Kick service: its sign-in (OAuth with PKCE) under /kick/id and its public API
// under /kick/api/public/v1, with one seed account that has one channel.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Services
{
	public class KickService
	{
		public class Category { public int id; public string name; }

		public readonly SignIn SignIn = new SignIn("placeholder-KickClientId", "placeholder-KickClientSecret");
		public const long UserId = 1001;
		public const string UserName = "kickstreamer";
		public readonly string StreamKey = "sk_kick_" + Guid.NewGuid().ToString("N").Substring(0, 12);
		public string Title = "";
		public int? CategoryId;
		public List<string> Tags = new List<string>();
		/// <summary>Viewers of the live stream: each watch request adds one.</summary>
		public int Viewers;

		public readonly List<Category> Categories = new List<Category>
		{
			new Category { id = 15, name = "Just Chatting" }, new Category { id = 4, name = "Minecraft" },
			new Category { id = 5, name = "Music" }, new Category { id = 28, name = "Slots & Casino" },
		};

		readonly ServiceHost host;

		public bool IsLive => host.Ingest.IsLive(StreamKey);

		public KickService(ServiceHost host)
		{
			this.host = host;
			const string id = "/kick/id", api = "/kick/api/public/v1";
			host.AddSetting("KICKAPIURL", host.BaseUrl + api);
			host.AddSetting("KICKIDURL", host.BaseUrl + id);
			host.Map("GET", id + "/oauth/authorize", call => SignIn.Authorize(call, UserName));
			host.Map("POST", id + "/oauth/token", IssueToken);
			host.Map("POST", id + "/oauth/revoke", call => SignIn.Revoke(call["token"]) ? new Reply() : Reply.Error(400, "unknown token"));
			host.Map("POST", api + "/token/introspect", call =>
			{
				var token = SignIn.Find(call.Bearer);
				if (token == null || token.Revoked) return Reply.Error(401, "Unauthorized");
				return Reply.Json(new { data = new { active = token.IsValid, client_id = "placeholder-KickClientId", exp = new DateTimeOffset(token.Expires).ToUnixTimeSeconds(), scope = token.scope, token_type = "user" }, message = "OK" });
			});
			// The query is ignored and the seed user is always answered, unlike Kick's API, which
			// answers the users its id parameters name.
			host.Map("GET", api + "/users", call => Authorized(call, () => Reply.Json(new { data = new[] { new { user_id = UserId, name = UserName, email = "kick@example.invalid" } }, message = "OK" })));
			// Likewise, the seed channel is answered whatever broadcaster_user_id or slug the
			// query names.
			host.Map("GET", api + "/channels", call => Authorized(call, () => Reply.Json(new { data = new[] { Channel(call) }, message = "OK" })));
			host.Map("PATCH", api + "/channels", call => Authorized(call, () =>
			{
				var body = call.Json;
				var catId = (int?)body["category_id"];
				if (catId.HasValue && Categories.All(c => c.id != catId)) return Reply.Error(400, "unknown category");
				if (body["stream_title"] != null) Title = (string)body["stream_title"];
				if (catId.HasValue) CategoryId = catId;
				if (body["custom_tags"] is JArray tags) Tags = tags.Select(t => (string)t).ToList();
				return Reply.NoContent();
			}));
			host.Map("GET", api + "/categories", call => Authorized(call, () =>
				Reply.Json(new { data = Categories.Where(c => c.name.IndexOf(call.Query["q"] ?? "", StringComparison.OrdinalIgnoreCase) >= 0), message = "OK" })));
			host.Map("GET", api + "/categories/(?<id>[^/]+)", call => Authorized(call, () =>
				Categories.FirstOrDefault(c => c.id.ToString() == call["id"]) is Category c ? Reply.Json(new { data = c, message = "OK" }) : Reply.Error(404, "Not Found")));
			// Without a matching broadcaster_user_id the list is empty here, whereas Kick's API
			// lists all live streams when no filter is given.
			host.Map("GET", api + "/livestreams", call => Authorized(call, () =>
				Reply.Json(new { data = IsLive && call.Query["broadcaster_user_id"] == UserId.ToString() ? new[] { new { broadcaster_user_id = UserId, slug = UserName, viewer_count = Viewers, stream_title = Title } } : new object[0], message = "OK" })));
			host.Map("GET", "/kick/watch/(?<slug>[^/]+)", call =>
			{
				if (call["slug"] != UserName || !IsLive) return Reply.Error(404, "not live");
				Viewers++;
				return Reply.Html($"<p>Watching {UserName}</p>");
			});
		}

		object Channel(Call call) => new
		{
			broadcaster_user_id = UserId, slug = UserName, stream_title = Title,
			category = Categories.FirstOrDefault(c => c.id == CategoryId),
			stream = new { url = $"rtmps://{call.IngestAddress}/kick", key = StreamKey, is_live = IsLive, viewer_count = IsLive ? Viewers : 0 },
		};

		Reply IssueToken(Call call)
		{
			if (!SignIn.IsClient(call.Form["client_id"], call.Form["client_secret"])) return Reply.Error(401, "invalid_client");
			var token = SignIn.Grant(call.Form, pkce: true);
			if (token == null) return Reply.Error(400, "invalid_grant");
			return Reply.Json(new { token.access_token, token.token_type, token.refresh_token, token.expires_in, token.scope });
		}

		Reply Authorized(Call call, Func<Reply> reply) => SignIn.Account(call.Bearer) == null ? Reply.Error(401, "Unauthorized") : reply();
	}
}
