// Stand-in for the YouTube client library of the host's maker (GoogleServicesAPI.YouTube.YouTubeClient),
// which no registry here serves: the members the YouTube Live add-in calls, each a real call of the
// YouTube Data API v3 (and Google's sign-in) at the addresses the settings GOOGLEAUTHURL,
// GOOGLETOKENURL, GOOGLEUSERINFOURL, YOUTUBEAPIURL and YOUTUBEUPLOADURL give. Google's own library
// (Google.Apis.Auth) does the sign-in: the authorization address, the code exchange and the token
// refresh, and its HTTP client sends each call with the account's token. Calls that return
// something answer null (or false) on failure and keep the error in LastException; the others (and
// Categories) throw, keeping it there too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using BriviRa.Quamelix.AddinFramework.Classes;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Http;
using Google.Apis.Requests;
using Google.Apis.Util;
using Google.Apis.YouTube.v3;
using Google.Apis.YouTube.v3.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GoogleServicesAPI
{
	/// <summary>The signed-in Google account's profile.</summary>
	public class GoogleProfile
	{
		public class Email
		{
			public string Value { get; set; }
		}

		public string DisplayName { get; set; }
		public List<Email> Emails { get; set; }
	}
}

namespace GoogleServicesAPI.YouTube
{
	/// <summary>What UpdateLiveBroadcast changes on a broadcast (and its video).</summary>
	public class LiveBroadcastProperties
	{
		public string Title { get; set; }
		public string Description { get; set; }
		public bool EnableDvr { get; set; }
		public string LatencyPreference { get; set; }
		public string Projection { get; set; }
		public string[] Tags { get; set; }
		public string Category { get; set; }
		public YouTubeClient.YouTubeVideoPrivacy PrivacyStatus { get; set; }
		public string ClosedCaptionsType { get; set; }
	}

	public class YouTubeClient
	{
		public enum YouTubeVideoPrivacy { Public, Unlisted, Private }

		/// <summary>A stream's resolution: the value is the height; a value not listed means "variable".</summary>
		public enum LiveStreamCdnResolution
		{
			LiveStreamCdnResolution240p = 240, LiveStreamCdnResolution360p = 360, SD360p = 360, LiveStreamCdnResolution480p = 480,
			LiveStreamCdnResolution720p = 720, LiveStreamCdnResolution1080p = 1080, LiveStreamCdnResolution1440p = 1440, LiveStreamCdnResolution2160p = 2160,
		}

		/// <summary>A stream's frame rate: the value is the rate; a value not listed means "variable".</summary>
		public enum LiveStreamCdnFrameRate { _30fps = 30, FPS30 = 30, _60fps = 60 }

		static string AuthUrl => StaticClass.CheckConfig("GOOGLEAUTHURL", "googleauthurl", "https://accounts.google.com/o/oauth2/auth");
		static string TokenUrl => StaticClass.CheckConfig("GOOGLETOKENURL", "googletokenurl", "https://accounts.google.com/o/oauth2/token");
		static string UserInfoUrl => StaticClass.CheckConfig("GOOGLEUSERINFOURL", "googleuserinfourl", "https://www.googleapis.com/oauth2/v2/userinfo");
		static string ApiUrl => StaticClass.CheckConfig("YOUTUBEAPIURL", "youtubeapiurl", "https://www.googleapis.com/youtube/v3/");
		static string UploadUrl => StaticClass.CheckConfig("YOUTUBEUPLOADURL", "youtubeuploadurl", "https://www.googleapis.com/upload/youtube/v3/");

		const string User = "user";
		const string BroadcastParts = "id,snippet,contentDetails,status";
		const string StreamParts = "id,snippet,cdn,status";

		readonly string appName, apiKey, callbackUrl;
		readonly GoogleAuthorizationCodeFlow flow;
		UserCredential credential;
		ConfigurableHttpClient http;

		/// <summary>
		/// A client for the application (its Google client id and secret, the access it asks for), with the account's saved
		/// token when there is one. service, hash and authUri name the host web service's sign-in relay, which is not used here.
		/// </summary>
		public YouTubeClient(string appName, string clientId, string clientSecret, IEnumerable<string> scopes, string accessToken, string refreshToken,
			DateTime? issued, DateTime? expires, string service, string hash, Uri authUri, string apiKey, string callbackUrl)
		{
			this.appName = appName;
			this.apiKey = apiKey;
			this.callbackUrl = callbackUrl;
			var init = new FlowInitializer
			{
				ClientSecrets = new ClientSecrets { ClientId = clientId, ClientSecret = clientSecret },
				Scopes = scopes,
			};
			flow = new GoogleAuthorizationCodeFlow(init);
			if (!string.IsNullOrEmpty(accessToken) || !string.IsNullOrEmpty(refreshToken))
			{
				var issuedUtc = (issued ?? DateTime.MinValue).ToUniversalTime();
				SetToken(new TokenResponse
				{
					AccessToken = accessToken, RefreshToken = refreshToken, IssuedUtc = issuedUtc,
					ExpiresInSeconds = expires.HasValue && issued.HasValue ? (long)(expires.Value.ToUniversalTime() - issuedUtc).TotalSeconds : 0,
				});
			}
		}

		/// <summary>Google's sign-in at the addresses of the settings.</summary>
		class FlowInitializer : GoogleAuthorizationCodeFlow.Initializer
		{
			public FlowInitializer() : base(AuthUrl, TokenUrl, GoogleAuthConsts.RevokeTokenUrl) { }
		}

		void SetToken(TokenResponse token)
		{
			credential = new UserCredential(flow, User, token);
			var args = new CreateHttpClientArgs { ApplicationName = appName, GZipEnabled = false };
			args.Initializers.Add(credential);
			http = new HttpClientFactory().CreateHttpClient(args);
		}

		/// <summary>The last failure of a call (kept until the next failure).</summary>
		public Exception LastException { get; private set; }

		/// <summary>The account's channel, once LoadChannelDetails found it.</summary>
		public string ChannelId { get; private set; }

		public string AccessToken => credential?.Token.AccessToken;
		public string RefreshToken => credential?.Token.RefreshToken;
		public DateTime? AccessTokenIssued => credential?.Token.IssuedUtc.ToLocalTime();
		public DateTime? AccessTokenExpiry => credential?.Token.IssuedUtc.AddSeconds(credential.Token.ExpiresInSeconds ?? 0).ToLocalTime();

		/// <summary>The Google sign-in page's address for this application, sending the browser back to the callback address.</summary>
		public string GetAuthorizationUri() => flow.CreateAuthorizationCodeRequest(callbackUrl).Build().AbsoluteUri;

		/// <summary>Exchanges the sign-in's code for the account's token.</summary>
		public bool Authorize(string code)
		{
			try
			{
				SetToken(flow.ExchangeCodeForTokenAsync(User, code, callbackUrl, CancellationToken.None).GetAwaiter().GetResult());
				return true;
			}
			catch (Exception ex)
			{
				LastException = ex;
				return false;
			}
		}

		/// <summary>Whether the client holds a usable token; an expired one is refreshed first.</summary>
		public bool Authorized
		{
			get
			{
				if (credential == null)
					return false;
				if (!credential.Token.IsExpired(SystemClock.Default))
					return true;
				try
				{
					return !string.IsNullOrEmpty(credential.Token.RefreshToken) && credential.RefreshTokenAsync(CancellationToken.None).GetAwaiter().GetResult();
				}
				catch (Exception ex)
				{
					LastException = ex;
					return false;
				}
			}
		}

		public bool LoadChannelDetails()
		{
			var channels = Try(() => Call(HttpMethod.Get, "channels", "part=id&mine=true"));
			ChannelId = (string)channels?["items"]?.FirstOrDefault()?["id"];
			return !string.IsNullOrEmpty(ChannelId);
		}

		public GoogleProfile GetDefaultGoogleProfile()
		{
			return Try(() =>
			{
				var info = Call(HttpMethod.Get, UserInfoUrl, null);
				return new GoogleProfile { DisplayName = (string)info["name"], Emails = new List<GoogleProfile.Email> { new GoogleProfile.Email { Value = (string)info["email"] } } };
			});
		}

		/// <summary>The channel's default (persistent) broadcast; null when it has none.</summary>
		public LiveBroadcast GetDefaultLiveBroadcast()
		{
			return Try(() => Items<LiveBroadcast>(Call(HttpMethod.Get, "liveBroadcasts", $"part={BroadcastParts}&mine=true&broadcastType=persistent"))
				.FirstOrDefault(b => b.Snippet?.IsDefaultBroadcast ?? false));
		}

		public IEnumerable<LiveBroadcast> GetLiveBroadcasts(LiveBroadcastsResource.ListRequest.BroadcastStatusEnum status)
		{
			return Try(() => Items<LiveBroadcast>(Call(HttpMethod.Get, "liveBroadcasts", $"part={BroadcastParts}&broadcastType=all&maxResults=50&broadcastStatus={status.ToString().ToLowerInvariant()}")));
		}

		public IEnumerable<LiveBroadcast> GetLiveBroadcasts(string[] ids)
		{
			return Try(() => Items<LiveBroadcast>(Call(HttpMethod.Get, "liveBroadcasts", $"part={BroadcastParts}&id={Ids(ids)}")));
		}

		public LiveBroadcastListResponse ListLiveBroadcasts(string id)
		{
			return Try(() => Call(HttpMethod.Get, "liveBroadcasts", $"part={BroadcastParts}&id={Ids(new[] { id })}").ToObject<LiveBroadcastListResponse>());
		}

		public Video GetVideo(string id)
		{
			return Try(() => Items<Video>(Call(HttpMethod.Get, "videos", $"part=snippet&id={Ids(new[] { id })}")).FirstOrDefault());
		}

		public ulong? GetConcurrentViewers(string id)
		{
			return Try(() => Items<Video>(Call(HttpMethod.Get, "videos", $"part=liveStreamingDetails&id={Ids(new[] { id })}")).FirstOrDefault()?.LiveStreamingDetails?.ConcurrentViewers);
		}

		public IEnumerable<LiveStream> GetLiveStreams(string[] ids)
		{
			return Try(() => Items<LiveStream>(Call(HttpMethod.Get, "liveStreams", $"part={StreamParts}&id={Ids(ids)}")));
		}

		public IEnumerable<LiveStream> GetOwnedLiveStreams()
		{
			return Try(() => Items<LiveStream>(Call(HttpMethod.Get, "liveStreams", $"part={StreamParts}&mine=true&maxResults=50")));
		}

		/// <summary>
		/// A new broadcast, with its video's category and tags (comma-separated) and thumbnail set. The add-in's monitor moves
		/// it to testing and live (unless manualTransition), so YouTube does not start or stop it by itself; the end time is
		/// sent when it is after the start.
		/// </summary>
		public LiveBroadcast InsertLiveBroadcast(string title, string description, DateTime start, DateTime end, YouTubeVideoPrivacy privacy, string category, string tags,
			bool manualTransition, bool enableDvr = true, string latencyPreference = null, string projection = null, string thumbnailFilePath = null, string closedCaptionsType = null)
		{
			return Try(() =>
			{
				var body = new JObject
				{
					["snippet"] = new JObject { ["title"] = title, ["description"] = description ?? "", ["scheduledStartTime"] = Time(start) },
					["status"] = new JObject { ["privacyStatus"] = Privacy(privacy), ["selfDeclaredMadeForKids"] = false },
					["contentDetails"] = Details(enableDvr, latencyPreference, projection, closedCaptionsType),
				};
				body["contentDetails"]["enableAutoStart"] = false;
				body["contentDetails"]["enableAutoStop"] = false;
				body["contentDetails"]["monitorStream"] = new JObject { ["enableMonitorStream"] = true };
				if (end > start)
					body["snippet"]["scheduledEndTime"] = Time(end);
				var broadcast = Call(HttpMethod.Post, "liveBroadcasts", "part=" + BroadcastParts, body).ToObject<LiveBroadcast>();
				UpdateVideo(broadcast.Id, title, description, category, (tags ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
				SetThumbnail(broadcast.Id, thumbnailFilePath);
				return broadcast;
			});
		}

		/// <summary>Changes a broadcast (its schedule and monitor stream kept) and its video's category and tags, and sets its thumbnail.</summary>
		public void UpdateLiveBroadcast(LiveBroadcast broadcast, LiveBroadcastProperties properties, string thumbnailFilePath)
		{
			Throw(() =>
			{
				var body = new JObject
				{
					["id"] = broadcast.Id,
					["snippet"] = new JObject { ["title"] = properties.Title, ["description"] = properties.Description ?? "", ["scheduledStartTime"] = broadcast.Snippet?.ScheduledStartTimeRaw ?? Time(DateTime.UtcNow) },
					["status"] = new JObject { ["privacyStatus"] = Privacy(properties.PrivacyStatus) },
					["contentDetails"] = Details(properties.EnableDvr, properties.LatencyPreference, properties.Projection, properties.ClosedCaptionsType),
				};
				body["contentDetails"]["monitorStream"] = new JObject { ["enableMonitorStream"] = broadcast.ContentDetails?.MonitorStream?.EnableMonitorStream ?? true };
				Call(HttpMethod.Put, "liveBroadcasts", "part=" + BroadcastParts, body);
				UpdateVideo(broadcast.Id, properties.Title, properties.Description, properties.Category, properties.Tags);
				SetThumbnail(broadcast.Id, thumbnailFilePath);
			});
		}

		public LiveBroadcast BindLiveBroadcast(string broadcastId, string streamId)
		{
			return Try(() => Call(HttpMethod.Post, "liveBroadcasts/bind", $"part={BroadcastParts}&id={Uri.EscapeDataString(broadcastId)}&streamId={Uri.EscapeDataString(streamId)}").ToObject<LiveBroadcast>());
		}

		public void TransitionLiveBroadcast(string id, LiveBroadcastsResource.TransitionRequest.BroadcastStatusEnum status)
		{
			Throw(() => Call(HttpMethod.Post, "liveBroadcasts/transition", $"part=id,status&id={Uri.EscapeDataString(id)}&broadcastStatus={status.ToString().ToLowerInvariant()}"));
		}

		public LiveStream InsertLiveStream(string title, string description, LiveStreamCdnResolution resolution, LiveStreamCdnFrameRate frameRate, string ingestionType)
		{
			return Try(() => Call(HttpMethod.Post, "liveStreams", "part=" + StreamParts, new JObject
			{
				["snippet"] = new JObject { ["title"] = title, ["description"] = description },
				["cdn"] = new JObject { ["ingestionType"] = ingestionType, ["resolution"] = Resolution(resolution), ["frameRate"] = FrameRate(frameRate) },
			}).ToObject<LiveStream>());
		}

		/// <summary>A stream of variable resolution.</summary>
		public LiveStream InsertLiveStream(string title, string description, LiveStreamCdnFrameRate frameRate, string ingestionType)
			=> InsertLiveStream(title, description, default(LiveStreamCdnResolution), frameRate, ingestionType);

		/// <summary>A stream of variable frame rate.</summary>
		public LiveStream InsertLiveStream(string title, string description, LiveStreamCdnResolution resolution, string ingestionType)
			=> InsertLiveStream(title, description, resolution, default(LiveStreamCdnFrameRate), ingestionType);

		public void DeleteLiveStream(string id)
		{
			Throw(() => Call(HttpMethod.Delete, "liveStreams", "id=" + Uri.EscapeDataString(id)));
		}

		/// <summary>The video categories a video may take, title to id.</summary>
		public IDictionary<string, string> Categories
		{
			get
			{
				var categories = new Dictionary<string, string>();
				foreach (var item in Throw(() => Call(HttpMethod.Get, "videoCategories", "part=snippet&regionCode=US"))["items"])
					if ((bool?)item["snippet"]?["assignable"] ?? true)
						categories[(string)item["snippet"]["title"]] = (string)item["id"];
				return categories;
			}
		}

		void UpdateVideo(string id, string title, string description, string category, IEnumerable<string> tags)
		{
			if (string.IsNullOrEmpty(category) && (tags == null || !tags.Any()))
				return;
			var snippet = new JObject { ["title"] = title, ["description"] = description ?? "", ["categoryId"] = string.IsNullOrEmpty(category) ? null : category };
			if (tags != null)
				snippet["tags"] = new JArray(tags.ToArray());
			Call(HttpMethod.Put, "videos", "part=snippet", new JObject { ["id"] = id, ["snippet"] = snippet });
		}

		void SetThumbnail(string videoId, string path)
		{
			if (string.IsNullOrEmpty(path))
				return;
			var content = new ByteArrayContent(File.ReadAllBytes(path));
			var extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
			content.Headers.ContentType = new MediaTypeHeaderValue(extension == "png" ? "image/png" : extension.StartsWith("jp") ? "image/jpeg" : "application/octet-stream");
			Call(HttpMethod.Post, UploadUrl + "thumbnails/set", "videoId=" + Uri.EscapeDataString(videoId), null, content);
		}

		static JObject Details(bool enableDvr, string latencyPreference, string projection, string closedCaptionsType)
		{
			var details = new JObject { ["enableDvr"] = enableDvr };
			if (!string.IsNullOrEmpty(latencyPreference)) details["latencyPreference"] = latencyPreference;
			if (!string.IsNullOrEmpty(projection)) details["projection"] = projection;
			if (!string.IsNullOrEmpty(closedCaptionsType)) details["closedCaptionsType"] = closedCaptionsType;
			return details;
		}

		static string Privacy(YouTubeVideoPrivacy privacy) => privacy.ToString().ToLowerInvariant();

		static string Time(DateTime time) => time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

		static string Resolution(LiveStreamCdnResolution resolution) => Enum.IsDefined(typeof(LiveStreamCdnResolution), resolution) ? (int)resolution + "p" : "variable";

		static string FrameRate(LiveStreamCdnFrameRate frameRate) => Enum.IsDefined(typeof(LiveStreamCdnFrameRate), frameRate) ? (int)frameRate + "fps" : "variable";

		static string Ids(IEnumerable<string> ids) => Uri.EscapeDataString(string.Join(",", ids.Where(id => !string.IsNullOrEmpty(id))));

		static IEnumerable<T> Items<T>(JToken list) => (list?["items"] as JArray ?? new JArray()).Select(item => item.ToObject<T>()).ToList();

		T Try<T>(Func<T> call)
		{
			try
			{
				return call();
			}
			catch (Exception ex)
			{
				LastException = ex;
				return default(T);
			}
		}

		T Throw<T>(Func<T> call)
		{
			try
			{
				return call();
			}
			catch (Exception ex)
			{
				LastException = ex;
				throw;
			}
		}

		void Throw(Action call) => Throw(() => { call(); return 0; });

		/// <summary>
		/// One API call with the account's token (without one it fails as Google's library does when it has no token it can
		/// use, with an InvalidOperationException of its wording): the path is taken relative to the API's address (or is a full address);
		/// an error answer is thrown as Google's GoogleApiException with the API's error (its reasons).
		/// </summary>
		JToken Call(HttpMethod method, string path, string query, JObject body = null, HttpContent content = null)
		{
			if (http == null)
				throw new InvalidOperationException("The access token has expired but we can't refresh it");
			var url = (Uri.IsWellFormedUriString(path, UriKind.Absolute) ? path : ApiUrl + path) + "?" + query + (string.IsNullOrEmpty(apiKey) ? "" : "&key=" + Uri.EscapeDataString(apiKey));
			using (var request = new HttpRequestMessage(method, url.Replace("?&", "?")))
			{
				request.Content = content ?? (body == null ? null : new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"));
				using (var response = http.SendAsync(request).GetAwaiter().GetResult())
				{
					var text = response.Content == null ? "" : response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
					if (!response.IsSuccessStatusCode)
					{
						RequestError error = null;
						try { error = JObject.Parse(text)["error"]?.ToObject<RequestError>(); }
						catch (JsonException) { }
						throw new GoogleApiException("youtube", error?.Message ?? text) { Error = error, HttpStatusCode = response.StatusCode };
					}
					return string.IsNullOrWhiteSpace(text) ? new JObject() : JToken.Parse(text);
				}
			}
		}
	}
}
