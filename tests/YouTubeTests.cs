using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BriviRa.Quamelix.AddinFramework;
using Host;
using QuameLix.ControlLibrary;
using Xunit;
using YT = Services.YouTubeService;

namespace Tests
{
	public class YouTubeTests : IDisposable
	{
		readonly HostFixture f = new HostFixture();
		static YT YouTube => HostFixture.Services.YouTube;
		static readonly Type PropsType = HostFixture.FormType("YouTube Live");

		/// <summary>Raises a control's Click, as the user's click would.</summary>
		static void RaiseClick(Control control) => typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });

		static void ClickLink(Form props, string link) => HostFixture.Find<LinkLabelEx>(props, "lnkUsername").PerformLinkClick(link);

		/// <summary>Adds a channel as the user would: the form opens, Authorize signs in through the browser, OK saves.</summary>
		HostChannel AddSignedInChannel(Action<Form> beforeOk = null) => f.AddChannel(PropsType, props => { ClickLink(props, "authorize"); beforeOk?.Invoke(props); });

		/// <summary>
		/// The share link ends in "=" followed by the broadcast id, as in watch?v=&lt;id&gt;, so
		/// each broadcast is matched on that suffix.
		/// </summary>
		static YT.Broadcast Broadcast(LiveStream live) => YouTube.Broadcasts.Single(b => live.Args.ShareLink.EndsWith("=" + b.Id));

		[Fact]
		public void AddingAChannelSignsInThroughTheBrowserAndOkSavesItForTheAccount()
		{
			var channel = AddSignedInChannel().Channel;

			Assert.Equal(YT.DisplayName, channel.Username);
			Assert.Equal(YT.DisplayName, channel.StreamChannel);
			Assert.Equal(YouTube.ChannelId, channel.GetRtmpConfig("channel_id"));
			// A new channel is saved with a stream name of "0" and a default bitrate of 4340k.
			Assert.Equal("0", channel.StreamName);
			Assert.Equal("4340k", channel.MaxBitrate);
			// Profile data is stored under a fixed key prefix followed by the channel id, and
			// holds exactly one property set whose access_token belongs to the signed-in account.
			var saved = ServicePropertiesList.Deserialize(f.Host.LoadShareServiceData("6caffe7a-3c74-4eab-960e-48e944bf5ca8" + YouTube.ChannelId)).Single();
			Assert.Equal(YT.Account, YouTube.SignIn.Account(saved.GetStringProperty("access_token")));
		}

		[Fact]
		public void TheEncodingDialogOffersOnlyTheServicesResolutionsAndABitrateBelowItsMinimumAsks()
		{
			string[] offered = null;
			var channel = AddSignedInChannel(props =>
			{
				// The encoding dialog is modal, so its handler is registered before Configure
				// opens it. The handler records the offered sizes, picks 720p and confirms.
				HostFixture.WhenShown(nameof(VideoEncodingConfig), shown =>
				{
					var vec = (VideoEncodingConfig)shown;
					offered = vec.cboResolution.Items.Cast<string>().ToArray();
					vec.cboResolution.SelectedItem = "1280 x 720";
					HostFixture.Click(vec, "btnOK");
				});
				HostFixture.Click(props, "btnConfigure");
				HostFixture.Find<NumericUpDownEx2>(props, "numMaxBitrate3").Value = 1000;
				// A bitrate of 1000 is below the minimum, so OK asks first. Cancel keeps the form
				// open, and the next answer lets the OK that follows save 1000k.
				frmMessageBox.AutoAnswer = (text, buttons) => DialogResult.Cancel;
				HostFixture.Click(props, "btnOK");
				Assert.False(props.IsDisposed);
				frmMessageBox.AutoAnswer = (text, buttons) => DialogResult.OK;
			}).Channel;

			Assert.Equal(new[] { "Stage", "640 x 360", "854 x 480", "1280 x 720", "1920 x 1080", "2560 x 1440", "3840 x 2160" }, offered);
			Assert.Equal(1280, channel.VideoWidth);
			Assert.Equal(720, channel.VideoHeight);
			Assert.Equal("1000k", channel.MaxBitrate);
			// The minimum-bitrate warning appears once for each OK: once for the cancelled OK here
			// and once for the OK that saves afterwards.
			Assert.Equal(2, HostFixture.Messages().Count(m => m.StartsWith("Min bitrate for this broadcast is 1340 kbps")));
		}

		[Fact]
		public void SwitchingAccountSignsInAgainAndDeauthorizingSignsOut()
		{
			string before = null, after = null, name = null;
			f.Session.PropsShown = props =>
			{
				ClickLink(props, "authorize");
				before = YouTubeToken(props);
				ClickLink(props, "switchAccount");
				after = YouTubeToken(props);
				name = HostFixture.Find<TextBox>(props, "txtUsername").Text;
				ClickLink(props, "deauthorize");
				HostFixture.Click(props, "btnOK");
				props.Close();
			};
			// The form is closed after sign-out, so no channel is added. The OK pressed while
			// signed out shows "Not authenticated".
			Assert.Null(f.Session.AddChannel(PropsType));

			Assert.NotEqual(before, after);
			Assert.Equal(YT.DisplayName, name);
			Assert.Contains("Not authenticated", HostFixture.Messages());
		}

		/// <summary>
		/// Reads the token through the add-in's concrete OAuth type, which exposes AccessToken.
		/// </summary>
		static string YouTubeToken(Form props) => ((YouTubeLive.oAuthYouTubeLive)((ChannelProps)props).OAuth).AccessToken;

		[Fact]
		public void TheHostsCodeExchangeSignsInAndTheTokenAndStreamInfoReachTheHost()
		{
			var code = HostFixture.AuthorizationCode("/google/o/oauth2/auth?client_id=placeholder-YouTubeClientId_New&redirect_uri=http://host.invalid/&state=x");

			// A form created without a channel exchanges the code, and a second form then reads
			// the stored token back by the returned storage id.
			var props = f.Session.CreateForm(PropsType, null, true);
			var token = Newtonsoft.Json.JsonConvert.DeserializeObject<BriviRa.Quamelix.AddinFramework.Classes.XbcConfigTokenObject>(props.OAuth.ExchangeOAuthCodeToToken(code));
			Assert.Equal(YT.DisplayName, token.username);
			Assert.Equal(YT.Account, YouTube.SignIn.Account(token.token));

			var other = f.Session.CreateForm(PropsType, new Channel(), false);
			Assert.Contains(token.token, other.OAuth.GetTokenDetails3(token.storageId));
			var info = other.OAuth.GetTokenDetails();
			Assert.Equal(YouTube.ChannelId, info.id);
			// The token details must report an expiry later than the issue time.
			Assert.True(info.expires_in > info.token_issued);
			Assert.Contains("\"privacy\":\"public\"", other.OAuth.GetPrestreamParams());
			Assert.True(other.OAuth.SetPrestreamParams("{\"title\":\"t\"}"));
			Assert.Equal("{\"title\":\"t\"}", other.OAuth.GetPrestreamParams());
			props.Dispose();
			other.Dispose();
		}

		[Fact]
		public void StreamKeyModeChecksTheAddressAndTheKeysAndGoesLiveWithThem()
		{
			var url = $"rtmp://127.0.0.1:{HostFixture.Services.Ingest.Port}/live2";
			// Each OK fails one check in turn: a missing key, then an ftp address, then equal main
			// and vertical keys. The fourth OK saves, and Messages lists the three errors in that
			// order.
			f.Session.PropsShown = props =>
			{
				HostFixture.Find<RadioButton>(props, "rbAuthStreamKey").Checked = true;
				HostFixture.Find<TextBox>(props, "txtName1").Text = "Mine";
				HostFixture.Find<TextBox>(props, "txtRtmpUrl1").Text = url;
				HostFixture.Click(props, "btnOK");
				HostFixture.Find<TextBox>(props, "txtStreamKey1").Text = "my-key";
				HostFixture.Find<TextBox>(props, "txtRtmpUrl1").Text = "ftp://127.0.0.1/live2";
				HostFixture.Click(props, "btnOK");
				HostFixture.Find<TextBox>(props, "txtRtmpUrl1").Text = url;
				HostFixture.Find<TextBox>(props, "txtStreamKey2").Text = "my-key";
				HostFixture.Click(props, "btnOK");
				HostFixture.Find<TextBox>(props, "txtStreamKey2").Text = "my-vertical-key";
				HostFixture.Click(props, "btnOK");
			};
			var channel = f.Session.AddChannel(PropsType);

			Assert.Equal(new[] { "StreamNameIsEmpty", "RtmpUrlIsInvalid", "StreamKeysAreSame" }, HostFixture.Messages());
			Assert.Equal("my-vertical-key", channel.Channel.GetRtmpConfig("verticalStreamKey"));
			Assert.Equal("YouTubeLive - Mine", channel.Channel.Name);
			var live = f.Session.GoLive(channel);
			try
			{
				Assert.Equal(url, live.Args.RtmpUrl);
				Assert.Equal("my-key", live.Args.StreamName);
				// Stream-key mode has no service account, so no monitor is attached.
				Assert.Null(live.Monitor);
				Assert.True(SpinWait.SpinUntil(() => HostFixture.Services.Ingest.IsLive("my-key"), 5000));
			}
			finally { f.Session.Stop(live); }
		}

		[Fact]
		public void GoingLiveCreatesABroadcastAndAStreamAndBindsThem()
		{
			// id=0 asks for a new broadcast, which is created and bound to a new stream whose key
			// becomes the stream name.
			var live = f.GoLive(AddSignedInChannel(), "id=0&title=First%20live&category=20");
			try
			{
				var broadcast = Broadcast(live);
				var stream = YouTube.StreamOf(broadcast);
				Assert.Equal("First live", broadcast.Title);
				Assert.Equal("ready", broadcast.LifeCycle);
				Assert.Equal($"rtmp://127.0.0.1:{HostFixture.Services.Ingest.Port}/live2", live.Args.RtmpUrl);
				Assert.Equal(stream.Key, live.Args.StreamName);
				Assert.Equal("https://www.youtube.com/watch?v=" + broadcast.Id, live.Args.ShareLink);
				Assert.Contains($"live: url={live.Args.RtmpUrl} key={stream.Key} link={live.Args.ShareLink}", f.Host.Log);
				Assert.True(SpinWait.SpinUntil(() => YouTube.IsActive(stream), 5000));
			}
			finally { f.Session.Stop(live); }
		}

		[Fact]
		public void ThePrestreamPagesFieldsAndThumbnailReachTheBroadcast()
		{
			// A small file stands in for the picked image, and FileToPick answers the browse
			// button with it.
			var thumbnail = Path.Combine(Path.GetTempPath(), "yt-thumb.png");
			File.WriteAllText(thumbnail, "thumbnail image");
			f.Host.FileToPick = thumbnail;
			var channel = AddSignedInChannel();
			CefForm page = null;
			Action<CefForm> answer = p =>
			{
				page = p;
				p.SendPageCall("browse-button-clicked", "");
				// The page first presses browse, then starts the broadcast with every optional
				// field set, including SRT ingest and the thumbnail path.
				p.SendPageCall("start-broadcast", "id=0&title=Quiz%20night&description=Questions&privacy=unlisted&category=10&tags=quiz%2Cfun&latencyPreference=low" +
					"&enableDvr=false&enable360Video=true&enableClosedCaption=true&ingestionType=srt&thumbnailFilePath=" + Uri.EscapeDataString(thumbnail));
			};
			CefForm.PageLoaded += answer;
			LiveStream live;
			try { live = f.Session.GoLive(channel); }
			finally { CefForm.PageLoaded -= answer; }
			try
			{
				var shown = Newtonsoft.Json.Linq.JObject.Parse(page.Callbacks.Single(c => c.Key == "show-prestream-dialog").Value);
				Assert.Contains("Music", shown["categories"].Select(c => (string)c["title"]));
				// The categories offered come from the service, and the test expects "Short
				// Movies" to be filtered out.
				Assert.DoesNotContain("Short Movies", shown["categories"].Select(c => (string)c["title"]));
				Assert.Contains(page.Callbacks, c => c.Key == "set-thumbnail-filepath" && c.Value == Uri.EscapeDataString(thumbnail));
				var b = Broadcast(live);
				Assert.Equal(("Quiz night", "Questions", "unlisted", "10", "low"), (b.Title, b.Description, b.Privacy, b.CategoryId, b.LatencyPreference));
				Assert.Equal(new[] { "quiz", "fun" }, b.Tags);
				// enable360Video becomes a "360" projection, and enableClosedCaption becomes
				// embedded closed captions.
				Assert.Equal((false, "360", "closedCaptionsEmbedded"), (b.EnableDvr, b.Projection, b.ClosedCaptionsType));
				Assert.Equal(("thumbnail image", "image/png"), (b.Thumbnail, b.ThumbnailType));
				Assert.StartsWith("srt://", live.Args.RtmpUrl);
				Assert.True(SpinWait.SpinUntil(() => YouTube.IsActive(YouTube.StreamOf(b)), 5000));
				Assert.Contains("\"title\":\"Quiz night\"", channel.Channel.StreamInfo);
			}
			finally { f.Session.Stop(live); }
		}

		[Fact]
		public void TheMonitorMovesTheBroadcastToLiveThenShowsItsViewers()
		{
			var live = f.GoLive(AddSignedInChannel(), "id=0&title=Monitored&category=20");
			try
			{
				var broadcast = Broadcast(live);
				var monitor = (BriviRa.StreamingSdk.StreamMonitor)live.Monitor;
				// Each Poll advances the monitor. The broadcast has to pass through testing before
				// it reaches live, and the test allows up to ten seconds.
				Assert.True(SpinWait.SpinUntil(() => { monitor.Poll(); return broadcast.LifeCycle == "live"; }, 10000));
				Assert.Equal(new[] { "testing", "live" }, broadcast.Transitions);
				monitor.Poll();
				HostFixture.Get("/youtube/watch?v=" + broadcast.Id);
				HostFixture.Get("/youtube/watch?v=" + broadcast.Id);
				monitor.Poll();
				// Two watch requests between polls give a count of two.
				Assert.Equal(2, live.Monitor.Viewers);
			}
			finally { f.Session.Stop(live); }
		}

		[Fact]
		public void StoppingCompletesTheBroadcastAndDeletesItsNewStream()
		{
			// endStreamEvent=true makes Stop complete the broadcast, and the stream created for it
			// is deleted.
			var live = f.GoLive(AddSignedInChannel(), "id=0&title=Short&category=20&endStreamEvent=true");
			var broadcast = Broadcast(live);
			var stream = YouTube.StreamOf(broadcast);
			var monitor = (BriviRa.StreamingSdk.StreamMonitor)live.Monitor;
			Assert.True(SpinWait.SpinUntil(() => { monitor.Poll(); return broadcast.LifeCycle == "live"; }, 10000));
			f.Session.Stop(live);

			Assert.Equal("complete", broadcast.LifeCycle);
			Assert.DoesNotContain(stream, YouTube.Streams);
		}

		[Fact]
		public void StoppingAReusedBroadcastKeepsTheStreamTheUserHad()
		{
			// Adds a broadcast the user already had, bound to their own 720p stream. Going live on
			// its id reuses that stream's key.
			var stream = new YT.Stream { Id = "owned-" + Guid.NewGuid().ToString("N"), Title = "My stream", Key = "owned-key-" + Guid.NewGuid().ToString("N"), Resolution = "720p" };
			var owned = new YT.Broadcast { Id = "b" + Guid.NewGuid().ToString("N").Substring(0, 10), Title = "Planned", Privacy = "public", LifeCycle = "ready", BoundStreamId = stream.Id, MonitorStream = false };
			lock (HostFixture.Services) { YouTube.Streams.Add(stream); YouTube.Broadcasts.Add(owned); }
			var live = f.GoLive(AddSignedInChannel(), $"id={owned.Id}&title=Planned&category=20&endStreamEvent=true");
			Assert.Equal(stream.Key, live.Args.StreamName);
			// The stage resolution is set from the reused stream's 720p to 1280,720.
			Assert.Equal("1280,720", f.Host.StageResolution);
			var monitor = (BriviRa.StreamingSdk.StreamMonitor)live.Monitor;
			Assert.True(SpinWait.SpinUntil(() => { monitor.Poll(); return owned.LifeCycle == "live"; }, 10000));
			f.Session.Stop(live);

			Assert.Equal("complete", owned.LifeCycle);
			// The stream existed before this go-live, so completing the broadcast leaves it in
			// place.
			Assert.Contains(stream, YouTube.Streams);
		}

		[Fact]
		public void GoingLiveWithoutThePageOnAStageTheTableLacksTakesTheTablesSize()
		{
			var channel = AddSignedInChannel(props => ((ChannelProps)props).OAuth.SetPrestreamParams("{\"title\":\"Saved title\"}"));
			f.Host.StageResolution = "1600,900";
			// The second argument skips the prestream page, as suppressPrestreamDialog does in the
			// Vimeo tests. A 1600,900 stage is not in the service's size table, so the stage is
			// expected to become 1280,720 and the new stream's title to name 720p.
			var live = f.Session.GoLive(channel, true);
			try
			{
				Assert.Equal("1280,720", f.Host.StageResolution);
				Assert.Equal((1280, 720), (live.Args.Channel.VideoWidth, live.Args.Channel.VideoHeight));
				Assert.Contains(" 720p ", YouTube.StreamOf(Broadcast(live)).Title);
			}
			finally { f.Session.Stop(live); }
		}

		[Fact]
		public void SettingStreamInfoWithTheSavedInfoAlwaysUsedShowsItOnTheFirstBroadcast()
		{
			CefForm page = null;
			Action<CefForm> close = p => { page = p; p.SendPageCall("close-dialog", ""); };
			CefForm.PageLoaded += close;
			try
			{
				AddSignedInChannel(props =>
				{
					((ChannelProps)props).OAuth.SetPrestreamParams("{\"title\":\"Saved title\",\"description\":\"Saved text\",\"tags\":\"one,two\",\"alwaysUseThisInfo\":true}");
					HostFixture.Click(props, "btnSetStreamInfo");
				});
			}
			finally { CefForm.PageLoaded -= close; }

			var shown = Newtonsoft.Json.Linq.JObject.Parse(page.Callbacks.Single(c => c.Key == "show-prestream-dialog").Value)["liveEvents"][1];
			// The prefilled values are URI-escaped, with the comma in the tags as %2C.
			Assert.Equal(("Saved%20title", "Saved%20text", "one%2Ctwo"), ((string)shown["title"], (string)shown["description"], (string)shown["tags"]));
		}

		[Fact]
		public void TheEncodingBalloonShowsTheServicesResolutionsForTheStage()
		{
			CefControl page = null;
			var size = System.Drawing.Size.Empty;
			f.Session.PropsShown = props =>
			{
				// Clicking the extra picture opens a visible balloon that hosts a page. The test
				// waits for the page to load before sending a resize.
				RaiseClick(((YouTubeLive.frmYouTubeLive)props).pbExtra);
				var balloon = Application.OpenForms.OfType<YouTubeLive.fBalloontip>().Single(b => b.Visible);
				page = balloon.Controls.OfType<CefControl>().Single();
				Assert.True(SpinWait.SpinUntil(() => { Application.DoEvents(); return page.Loaded; }, 5000));
				// The page's resize request must become the balloon's client size, 300 x 200.
				page.SendPageCall("dialog-resized", "width=300&height=200");
				Application.DoEvents();
				size = balloon.ClientSize;
				props.Close();
			};
			f.Session.AddChannel(PropsType);

			// The resolutions are sent URI-escaped, and 1080p@30 carries the same 4340 bitrate as
			// a new channel's default.
			Assert.Contains(Uri.EscapeDataString("\"1080p@30\" : { \"size\" : \"1920 x 1080\", \"bitrate\" : \"4340\""), page.Callbacks.Single(c => c.Key == "set-resolutions").Value);
			Assert.Contains(new System.Collections.Generic.KeyValuePair<string, string>("set-service", "service=YouTube%20Live"), page.Callbacks);
			Assert.Contains(page.Callbacks, c => c.Key == "set-resolution" && c.Value.Contains("1080p"));
			Assert.Equal(new System.Drawing.Size(300, 200), size);
		}

		[Fact]
		public void TheBandwidthTestSendsToATestStreamAndDeletesIt()
		{
			double? kbps = null;
			var streams = YouTube.Streams.Count;
			AddSignedInChannel(props =>
			{
				// The bandwidth test sends to a test stream on the live2 ingest and reports kbps.
				// The stream count is compared afterwards to show that the test stream was
				// deleted.
				RaiseClick(HostFixture.Find<Label>(props, "lblTestBW"));
				kbps = ((BriviRa.StreamingSdk.SocialChannelProps1)props).BandwidthKbps;
			});

			Assert.True(kbps > 0);
			Assert.Contains(f.Host.Log, l => l.StartsWith($"bandwidth test: ") && l.EndsWith($"to rtmp://127.0.0.1:{HostFixture.Services.Ingest.Port}/live2"));
			Assert.Equal(streams, YouTube.Streams.Count);
		}

		[Fact]
		public void GoingLiveSignedOutGivesTheAddinsMessage()
		{
			var channel = AddSignedInChannel();
			// Storing empty profile data under the channel's key drops its sign-in, so go-live
			// fails with the add-in's expired-authentication message.
			f.Host.StoreShareServiceData("6caffe7a-3c74-4eab-960e-48e944bf5ca8" + YouTube.ChannelId, "");
			Assert.Null(f.GoLive(channel, "id=0&title=Signed%20out"));
			Assert.Contains(HostFixture.Messages(), m => m.StartsWith("Your YouTube authentication is expired or invalid."));
		}

		public void Dispose() => f.Dispose();
	}
}
