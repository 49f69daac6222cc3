using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BriviRa.Quamelix.AddinFramework;
using Host;
using Newtonsoft.Json.Linq;
using QuameLix.ControlLibrary;
using Xunit;

namespace Tests
{
	public class TwitchTests : IDisposable
	{
		/// <summary>
		/// Each xUnit test gets a new instance, so every test starts with its own fixture, which
		/// Dispose releases.
		/// </summary>
		readonly HostFixture f = new HostFixture();
		static Services.TwitchService Twitch => HostFixture.Services.Twitch;
		static readonly Type PropsType = HostFixture.FormType("Twitch");

		/// <summary>
		/// The static constructor sets a process-wide variable, so it stays set for every test in
		/// the process once this class is first used.
		/// </summary>
		static TwitchTests()
		{
			// The form offers the Enhanced Broadcasting switch (a setting of the add-in).
			Environment.SetEnvironmentVariable("TWITCHENHANCEDBROADCASTINGUI", "1");
		}

		/// <summary>Adds a Twitch channel as the user would: the form opens, Authorize signs in through the browser, OK saves.</summary>
		HostChannel AddSignedInChannel(Action<Form> beforeOk = null) => f.AddChannel(PropsType, props => { HostFixture.Click(props, "btnAuthorize"); beforeOk?.Invoke(props); });

		/// <summary>The form's server, RTMPS and Enhanced Broadcasting choices.</summary>
		static Action<Form> Choose(string ingest = "US West: San Francisco, CA", bool rtmps = false, bool enhancedBroadcasting = false) => props =>
		{
			HostFixture.Find<CheckBox>(props, "chkUseRtmps").Checked = rtmps;
			HostFixture.Find<ComboBox>(props, "cboIngest").SelectedItem = ingest;
			HostFixture.Find<CheckBox>(props, "chkEnhancedBroadcasting").Checked = enhancedBroadcasting;
		};

		/// <summary>The access token the add-in keeps in the host's profile data for the channel's account.</summary>
		string SavedAccessToken(HostChannel channel)
		{
			// The form is created and disposed at once, only to read its ServiceId. The profile
			// data is keyed by that id followed by the channel's user name.
			ChannelProps props;
			using (props = f.Session.CreateForm(PropsType, channel.Channel, false)) { }
			var data = JObject.Parse(f.Host.LoadShareServiceData(props.ServiceId + channel.Channel.Username));
			// The token field holds JSON inside a string, so it is parsed a second time. A value
			// that is not a JSON object gives null through the null-conditional access, as
			// expected after sign-out.
			return (string)(JToken.Parse((string)data["token"]) as JObject)?["access_token"];
		}

		[Fact]
		public void AddingAChannelListsTwitchSignsInAndShowsTheAccountsChannelAndServers()
		{
			var lib = HostFixture.Addins().Single(l => l.DescriptiveName == "Twitch");
			Assert.Equal("Twitch.dll", lib.Name);
			Assert.Equal("frmTwitchProps", PropsType.Name);
			Assert.NotNull(global::Twitch.frmTwitchProps.ServiceIcon);
			string listed = null;
			object[] ingests = null;
			var channel = AddSignedInChannel(props =>
			{
				listed = HostFixture.Find<ComboBox>(props, "cboStreamChannel").Text;
				ingests = HostFixture.Find<ComboBox>(props, "cboIngest").Items.Cast<object>().ToArray();
			});

			Assert.Equal("twitchstreamer", listed);
			Assert.Equal("twitchstreamer", channel.Channel.StreamChannel);
			Assert.Equal("http://www.twitch.tv/twitchstreamer", channel.Channel.Link);
			// "Auto" and the five servers of highest priority
			Assert.Equal(new object[] { "Auto", "US West: San Francisco, CA", "US East: New York, NY", "Europe: Frankfurt, DE", "Asia: Tokyo, JP", "South America: Sao Paulo, BR" }, ingests);
		}

		[Fact]
		public void SigningInKeepsTheTokenForTheAccountAndSigningOutForgetsIt()
		{
			string signedIn = null, signedOut = null;
			var channel = AddSignedInChannel(props => signedIn = HostFixture.Find<TextBox>(props, "txtUsername").Text);
			var token = SavedAccessToken(channel);
			Assert.Equal("twitchstreamer", signedIn);
			Assert.Equal("twitchstreamer", Twitch.SignIn.Account(token));

			// Opening the form on the saved channel and pressing Authorize again signs out. The
			// form is then closed without OK, and the saved token must still be gone.
			f.Session.PropsShown = props =>
			{
				HostFixture.Click(props, "btnAuthorize");
				signedOut = HostFixture.Find<TextBox>(props, "txtUsername").Text;
				props.Close();
			};
			f.Session.EditChannel(channel);

			Assert.Equal("Click Authorize to sign in", signedOut);
			Assert.Null(SavedAccessToken(channel));
		}

		[Fact]
		public void AnExpiredSavedTokenIsRefreshedWhenTheChannelIsOpened()
		{
			var channel = AddSignedInChannel(Choose());
			var token = SavedAccessToken(channel);
			// Moving the stored token's expiry one second into the past makes it expired before
			// going live, which forces the refresh this test expects.
			Twitch.SignIn.Find(token).Expires = DateTime.UtcNow.AddSeconds(-1);

			var live = f.Session.GoLive(channel);
			try
			{
				var refreshed = SavedAccessToken(channel);
				// A refreshed token differs from the old one but must still belong to the same
				// account.
				Assert.NotEqual(token, refreshed);
				Assert.Equal("twitchstreamer", Twitch.SignIn.Account(refreshed));
				Assert.Equal(Twitch.StreamKey, live.Args.StreamName);
			}
			finally { f.Session.Stop(live); }
		}

		[Fact]
		public void AStreamKeyPastedInsteadOfSigningInIsStreamedWith()
		{
			// In stream-key mode the pasted key replaces the sign-in: the user name field gives
			// the share link and the password field gives the stream name.
			f.Session.PropsShown = props =>
			{
				HostFixture.Find<CheckBox>(props, "chkUseStreamKey").Checked = true;
				HostFixture.Find<TextBox>(props, "txtUsername").Text = "keyuser";
				HostFixture.Find<TextBox>(props, "txtPassword").Text = "live_pasted_key";
				HostFixture.Click(props, "btnOK");
			};
			var channel = f.Session.AddChannel(PropsType);
			var live = f.Session.GoLive(channel);
			try
			{
				// UseAuthToken is expected as "0", since no token is used in this mode.
				Assert.Equal("0", channel.Channel.GetRtmpConfig("UseAuthToken"));
				Assert.Equal("live_pasted_key", live.Args.StreamName);
				Assert.Equal("http://www.twitch.tv/keyuser", live.Args.ShareLink);
				Assert.True(SpinWait.SpinUntil(() => HostFixture.Services.Ingest.IsLive("live_pasted_key"), 5000));
			}
			finally { f.Session.Stop(live); }
		}

		[Fact]
		public void GoingLiveOnAChosenServerStreamsTheServicesKeyToItsRtmpsAddress()
		{
			var channel = AddSignedInChannel(Choose("South America: Sao Paulo, BR", rtmps: true));
			// The service now lists Sydney ahead of it: the chosen server is looked up among all servers, not the five listed.
			var sydney = Twitch.Ingests[5];
			// Sydney's entry is rewritten with priority 0, which pushes São Paulo out of the five
			// listed servers. The finally block puts the original tuple back, because the ingest
			// list is shared with later tests.
			Twitch.Ingests[5] = (sydney.id, sydney.name, 0);
			var live = f.Session.GoLive(channel);
			try
			{
				Assert.Equal($"rtmps://127.0.0.1:{HostFixture.Services.Ingest.Port}/app/", live.Url);
				Assert.Equal(Twitch.StreamKey, live.Args.StreamName);
				Assert.Equal("http://www.twitch.tv/twitchstreamer", live.Args.ShareLink);
				// The host logs one line per go-live with the URL, key and link, and the test
				// matches it exactly.
				Assert.Contains(f.Host.Log, l => l == $"live: url={live.Url} key={Twitch.StreamKey} link=http://www.twitch.tv/twitchstreamer");
				Assert.True(SpinWait.SpinUntil(() => Twitch.IsLive, 5000));
			}
			finally { Twitch.Ingests[5] = sydney; f.Session.Stop(live); }
		}

		[Fact]
		public void GoingLiveOnAutoTakesTheServerThePingTestChose()
		{
			var channel = AddSignedInChannel(Choose("Auto"));
			var live = f.Session.GoLive(channel);
			try
			{
				// Single requires exactly one "ingest chosen" log line, so the ping test ran only
				// once for this go-live.
				Assert.StartsWith("ingest chosen: ", f.Host.Log.Single(l => l.StartsWith("ingest chosen")));
				Assert.Equal(live.Args.AutoIngestUrl, live.Url);
				Assert.Equal($"rtmp://127.0.0.1:{HostFixture.Services.Ingest.Port}/app/", live.Url);
				Assert.True(SpinWait.SpinUntil(() => Twitch.IsLive, 5000));
			}
			finally { f.Session.Stop(live); }
		}

		[Fact]
		public void EnhancedBroadcastingTakesTheEncoderTracksAndEndpointFromTheClientConfiguration()
		{
			// This stage size feeds the canvas width sent in the client configuration request,
			// which is read back below as 1280.
			f.Host.StageResolution = "1280,720";
			var channel = AddSignedInChannel(Choose("Auto", enhancedBroadcasting: true));
			var live = f.Session.GoLive(channel);
			try
			{
				// Requests pile up in the shared service, so the last one belongs to this go-live.
				var request = Twitch.ClientConfigurationRequests.Last();
				Assert.Equal(1280, (int)request["preferences"]["canvases"][0]["width"]);
				Assert.Equal(0x10DE, (int)request["capabilities"]["gpu"][0]["vendor_id"]);
				var ch = live.Args.Channel;
				// The encoder, bitrate, keyframe interval, preset, extra video tracks and audio
				// settings all come from the configuration reply rather than from the channel's
				// saved values.
				Assert.Equal(Channel.NVENCExtEncoderKey, ch.VCodec);
				Assert.Equal("1382k", ch.MaxBitrate);
				Assert.Equal("2", ch.KeyInt);
				Assert.Equal("p5", ch.Preset);
				Assert.Equal(new[] { 480, 360 }, ch.Videos.Select(v => v.VideoHeight));
				Assert.Equal(("17", "44100/2", "160000"), (ch.AudioFormat, ch.AudioFormat2, ch.ABitRate));
				// The endpoint from the configuration reply has no trailing slash, unlike the
				// plain RTMP addresses. The stream name carries the key with an obsConfigId query
				// appended.
				Assert.Equal($"rtmp://127.0.0.1:{HostFixture.Services.Ingest.Port}/app", live.Url);
				Assert.StartsWith(Twitch.StreamKey + "?obsConfigId=", live.Args.StreamName);
				Assert.True(SpinWait.SpinUntil(() => Twitch.IsLive, 5000));
			}
			finally { f.Session.Stop(live); }
		}

		/// <summary>Enhanced Broadcasting over RTMPS, with a client configuration service that returns one endpoint only.</summary>
		[Theory]
		[InlineData("RTMP", true)]
		[InlineData("RTMPS", false)]
		public void EnhancedBroadcastingWarnsWhenTheServiceReturnsNoRtmpsEndpoint(string protocol, bool warned)
		{
			HostFixture.Services.Map("POST", "/one-endpoint/(?<protocol>\\w+)/api/v3/GetClientConfiguration", call => Services.Reply.Json(new { ingest_endpoints = new[] {
				new { protocol = call["protocol"], url_template = $"{call["protocol"].ToLowerInvariant()}://{call.IngestAddress}/app/{{stream_key}}", authentication = Twitch.StreamKey } } }));
			var channel = AddSignedInChannel(Choose("Auto", rtmps: true, enhancedBroadcasting: true));
			// TWITCHINGESTURL points the add-in at that route. The finally block restores the
			// fixture's setting, so other tests use the normal service again.
			Environment.SetEnvironmentVariable("TWITCHINGESTURL", $"{HostFixture.Services.BaseUrl}/one-endpoint/{protocol}/");
			// Go-live fails in both cases. Only the RTMP-only reply, with RTMPS chosen, must log
			// the missing-RTMPS warning.
			try { Assert.Null(f.Session.GoLive(channel)); }
			finally { Environment.SetEnvironmentVariable("TWITCHINGESTURL", HostFixture.Services.Settings["TWITCHINGESTURL"]); }
			Assert.Equal(warned, f.Host.Log.Any(l => l.StartsWith("notice: warning: ") && l.EndsWith("msgNoRtmpsUrlAvailable")));
		}

		[Fact]
		public void TheStreamInfoSetInThePageIsPatchedToTheChannelWhenGoingLive()
		{
			var channel = AddSignedInChannel(props =>
			{
				Choose()(props);
				// Tags and classification labels travel as URI-escaped JSON arrays of one-key
				// objects. Only the keys are expected at the service, as "speedrun", "chill" and
				// "Gambling".
				HostFixture.AnswerNextPage("start-broadcast", "title=Speedrun%20night&category=27471&stream_language=de&tags=" + Uri.EscapeDataString("[{\"speedrun\":\"\"},{\"chill\":\"\"}]")
					+ "&content_classification_labels=" + Uri.EscapeDataString("[{\"Gambling\":\"\"}]") + "&rerun=false&is_branded_content=true&useStreamInfo=true");
				HostFixture.Click(props, "btnSetStreamInfo");
			});
			// useStreamInfo=true in the page's answer is stored as alwaysUseThisInfo in the
			// channel's stream info.
			Assert.True((bool)JObject.Parse(channel.Channel.StreamInfo)["alwaysUseThisInfo"]);

			var live = f.Session.GoLive(channel);
			try
			{
				Assert.Equal("Speedrun night", Twitch.Title);
				Assert.Equal("27471", Twitch.GameId);
				Assert.Equal("de", Twitch.Language);
				Assert.Equal(new[] { "speedrun", "chill" }, Twitch.Tags);
				Assert.Equal(new[] { "Gambling" }, Twitch.Labels);
				Assert.True(Twitch.IsBrandedContent);
			}
			finally { f.Session.Stop(live); }
		}

		[Fact]
		public void ThePagesLookupsAreAnsweredAndACategorySearchWithNoMatchIsEmpty()
		{
			var games = new[] { new Services.TwitchService.Game { id = "1001", name = "Dungeons & Dragons" },
				new Services.TwitchService.Game { id = "1002", name = "Dungeons of Dredmor" }, new Services.TwitchService.Game { id = "1003", name = "C++" } };
			// The games list belongs to the shared service state, so it is changed under a lock on
			// HostFixture.Services, and the finally block removes these games again.
			lock (HostFixture.Services) Twitch.Games.AddRange(games);
			CefForm page = null;
			// Runs when the stream info page loads. It sends the lookups in a fixed order and then
			// closes the dialog, so the callbacks can be matched by index.
			Action<CefForm> lookups = p =>
			{
				page = p;
				p.SendPageCall("category-lookup", "q=mine");
				p.SendPageCall("category-lookup", "q=nomatch");
				p.SendPageCall("category-lookup", "q=Dungeons%20%26%20Dragons");
				p.SendPageCall("category-lookup", "q=C%2B%2B");
				p.SendPageCall("stream-language-lookup", "q=deutsch");
				p.SendPageCall("classification-lookup", "q=gam&requestId=3");
				p.SendPageCall("close-dialog", "");
			};
			CefForm.PageLoaded += lookups;
			try { AddSignedInChannel(props => HostFixture.Click(props, "btnSetStreamInfo")); }
			finally
			{
				CefForm.PageLoaded -= lookups;
				lock (HostFixture.Services) Twitch.Games.RemoveAll(games.Contains);
			}

			// Only the lookup callbacks are kept, in the order they arrived. Index 0 answers
			// "mine", index 1 "nomatch", and so on.
			var callbacks = page.Callbacks.Where(c => c.Key.EndsWith("-lookup-callback")).Select(c => c.Value).ToList();
			Assert.Equal("{\"value\":{\"27471\":\"Minecraft\"}}", callbacks[0]);
			Assert.Equal("{\"value\":{}}", callbacks[1]);
			// Asking for the full name returns only that game, not the other "Dungeons" title.
			// Names come back URI-escaped, with & as %26 and + as %2B.
			Assert.Equal("{\"value\":{\"1001\":\"Dungeons%20%26%20Dragons\"}}", callbacks[2]);
			Assert.Equal("{\"value\":{\"1003\":\"C%2B%2B\"}}", callbacks[3]);
			Assert.Equal("{\"value\":{\"de\":\"Deutsch\"}}", callbacks[4]);
			// The classification lookup echoes the requestId it was sent, so the page can match
			// the reply to its request.
			Assert.Equal("{\"requestId\":\"3\",\"results\":[{\"Gambling\":\"Gambling\"}]}", callbacks[5]);
		}

		[Fact]
		public void TheMonitorShowsTheLiveStreamsViewerCount()
		{
			var live = f.Session.GoLive(AddSignedInChannel(Choose()));
			try
			{
				Assert.True(SpinWait.SpinUntil(() => Twitch.IsLive, 5000));
				var before = Twitch.Viewers;
				HostFixture.Get("/twitch/watch/twitchstreamer");
				HostFixture.Get("/twitch/watch/twitchstreamer");
				((BriviRa.StreamingSdk.StreamMonitor)live.Monitor).Poll();
				Assert.Equal(before + 2, live.Monitor.Viewers);
			}
			finally { f.Session.Stop(live); }
		}

		[Fact]
		public void AnAdBreakIsRefusedWithoutALicence()
		{
			var live = f.Session.GoLive(AddSignedInChannel(Choose()));
			try
			{
				// ShowAds still returns true. The refusal appears only in the monitor's
				// PropAdsStatus property and the log, and no commercial reaches the service.
				Assert.True(f.Session.ShowAds(live));
				Assert.Equal("Ad failed: not a licensed user", ((BriviRa.StreamingSdk.StreamMonitor)live.Monitor).Properties["PropAdsStatus"]);
				Assert.Contains("licence asked: none held", f.Host.Log);
				Assert.Empty(Twitch.Commercials);
			}
			finally { f.Session.Stop(live); }
		}

		[Fact]
		public void StoppingRunsTheStopHooksAndEnablesTheMainMenu()
		{
			var live = f.Session.GoLive(AddSignedInChannel(Choose()));
			Assert.True(SpinWait.SpinUntil(() => Twitch.IsLive, 5000));
			// The main menu is disabled first, so the assertion after Stop shows that stopping
			// re-enables it.
			f.Host.CallFunction2("disable-mainmenu");
			f.Session.Stop(live);
			Assert.True(f.Host.MainMenuEnabled);
			Assert.True(SpinWait.SpinUntil(() => !Twitch.IsLive, 5000));
		}

		[Fact]
		public void TheHostGetsTheTokenAndExchangesStreamInfoAndCodes()
		{
			var channel = AddSignedInChannel(Choose());
			var token = SavedAccessToken(channel);
			// The form's OAuth object is what the host calls. It must return the saved token, keep
			// stream info set from the host, and exchange a new authorization code for a token of
			// the same account.
			using (var props = f.Session.CreateForm(PropsType, channel.Channel, false))
			{
				var auth = props.OAuth;
				Assert.Equal(token, auth.GetTokenDetails().token);
				Assert.Equal(token, (string)JObject.Parse(auth.GetTokenDetails3("twitchstreamer"))["token"]);
				Assert.True(auth.SetPrestreamParams("{\"title\":\"From the host\",\"game_id\":\"26936\"}"));
				var info = JObject.Parse(auth.GetPrestreamParams());
				Assert.Equal("From the host", (string)info["title"]);
				Assert.Equal("26936", (string)info["game_id"]);

				var exchanged = JObject.Parse(auth.ExchangeOAuthCodeToToken(NewCode()));
				Assert.Equal("twitchstreamer", (string)exchanged["username"]);
				Assert.Equal("twitchstreamer", Twitch.SignIn.Account((string)exchanged["token"]));
			}
		}

		/// <summary>A code from the service's authorize page, as the host's own sign-in gets it.</summary>
		static string NewCode() => HostFixture.AuthorizationCode($"/twitch/id/oauth2/authorize?response_type=code&client_id={Services.TwitchService.ClientId}&scope=user:read:email+channel:read:stream_key+channel:manage:broadcast+channel:edit:commercial&redirect_uri=http://127.0.0.1/cb");

		public void Dispose() => f.Dispose();
	}
}
