/*
 * Drives the Facebook Live add-in through the test host and its local services: sign-in and
 * re-authorization for a missing scope, stream-key mode, the setup wizard, the pre-stream and
 * scheduled-video pages, going live, the monitor's viewer count, time limit and ad breaks, and the
 * token and stream-info members the host calls. Page-based forms are driven by sending page calls
 * and reading the Callbacks they record, mostly from a CefForm.PageLoaded handler added before the
 * action and removed in finally. Service state on Facebook is shared between tests, so tests that
 * change it restore it afterwards.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BriviRa.Quamelix.AddinFramework;
using Host;
using QuameLix.ControlLibrary;
using Xunit;

namespace Tests
{
	public class FacebookTests : IDisposable
	{
		readonly HostFixture f = new HostFixture();
		static Services.FacebookService Facebook => HostFixture.Services.Facebook;
		static readonly Type PropsType;

		/// <summary>
		/// The add-in reads these settings from the environment, so they are set once, before the
		/// form type is resolved and before any test runs.
		/// </summary>
		static FacebookTests()
		{
			foreach (var setting in new[] { "FBHIDEPOSTONGROUP=0", "FBHIDEPOSTONEVENT=0", "FBBWTDURMS=300", "FBBWTPOLLMS=100", "FBBWTCONNPOLLMS=100", "FBCPUTESTSAMPLES=2", "FBLIVEADBREAKCOUNTDOWN=1000" })
				Environment.SetEnvironmentVariable(setting.Split('=')[0], setting.Split('=')[1]);
			PropsType = HostFixture.FormType("Facebook Live");
		}

		/// <summary>
		/// The account label holds named links, and PerformLinkClick fires the one named, such as
		/// authorize or deauthorize.
		/// </summary>
		static void ClickLink(Form props, string name) => HostFixture.Find<LinkLabelEx>(props, "lnkUsername").PerformLinkClick(name);

		/// <summary>Adds a channel as the user would: the form opens, the account link signs in through the browser, OK saves.</summary>
		HostChannel AddSignedInChannel(Action<Form> beforeOk = null) => f.AddChannel(PropsType, props => { ClickLink(props, "authorize"); beforeOk?.Invoke(props); });

		[Fact]
		public void SigningInReauthorizingForAScopeAndSigningOut()
		{
			// With publish_to_groups declined at sign-in, the group option must show that it needs
			// permission.
			Facebook.Declined.Add("publish_to_groups");
			Facebook.Granted.Remove("publish_to_groups");
			string signedIn = null, groupBefore = null, groupAfter = null, postAs = null, signedOut = null;
			f.Session.PropsShown = props =>
			{
				var postOn = HostFixture.Find<ComboBox>(props, "cboLiveVideoPostOn");
				string Group() => postOn.Items.Cast<System.Collections.Generic.KeyValuePair<global::FacebookLive.PostOnEnum, string>>().Single(i => i.Key == global::FacebookLive.PostOnEnum.GROUP_WALL).Value;
				ClickLink(props, "authorize");
				signedIn = HostFixture.Find<TextBox>(props, "txtUsername").Text;
				groupBefore = Group();
				// Clearing the declines before choosing the group wall lets the re-authorization
				// it triggers grant the scope, so the option loses its note.
				Facebook.Declined.Clear();
				postOn.SelectedValue = global::FacebookLive.PostOnEnum.GROUP_WALL;
				groupAfter = Group();
				postAs = HostFixture.Find<ComboBox>(props, "cboStreamChannel").Text;
				ClickLink(props, "deauthorize");
				signedOut = HostFixture.Find<LinkLabel>(props, "lnkUsername").Text;
				props.Close();
			};
			f.Session.AddChannel(PropsType);

			Assert.Equal("Seed User", signedIn);
			Assert.Equal("Group - requires permission", groupBefore);
			Assert.Equal("Group", groupAfter);
			Assert.Contains("publish_to_groups", Facebook.Granted);
			// Once the group wall is chosen, the post-as combo shows the group template text.
			Assert.Equal("GroupTextTemplate", postAs);
			Assert.Equal("Sign in to Facebook Live", signedOut);
		}

		[Fact]
		public void GoingLiveAfterSigningOutAsksToSignInAgain()
		{
			var channel = AddSignedInChannel();
			f.Session.PropsShown = props => { ClickLink(props, "deauthorize"); props.Close(); };
			// Signing out in the edit form leaves the channel without a stream address.
			f.Session.EditChannel(channel);
			// GoLive then stops at the host's edit-first message rather than reaching the service.
			Assert.Null(f.GoLive(channel, StartBroadcast));
			Assert.Contains("go live failed: The channel has no stream address yet; edit it first.", f.Host.Log);
		}

		[Fact]
		public void ThePropertiesFormPostsAsThePageShowsTheEncodingBalloonAndSaves()
		{
			string postAs = null;
			CefControl balloon = null;
			var channel = AddSignedInChannel(props =>
			{
				HostFixture.Find<ComboBox>(props, "cboLiveVideoPostOn").SelectedValue = global::FacebookLive.PostOnEnum.PAGE_WALL;
				postAs = HostFixture.Find<ComboBox>(props, "cboStreamChannel").Text;
				var pbExtra = HostFixture.Find<PictureBox>(props, "pbExtra");
				// OnMouseEnter is protected, so it is invoked by reflection to simulate hovering
				// over the icon that opens the encoding balloon.
				typeof(Control).GetMethod("OnMouseEnter", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(pbExtra, new object[] { EventArgs.Empty });
				// The balloon is its own open form; its CefControl records what the add-in sends
				// to the page.
				balloon = (CefControl)Application.OpenForms.OfType<global::FacebookLive.fBalloontip>().Single().Controls["cBalloonTip"];
				Application.DoEvents();
			});

			Assert.Equal("Seed Page", postAs);
			// Posting as the page stores the page id twice, then 2, in live_video_post_as, and the
			// channel is named after the page.
			Assert.Equal($"{Services.FacebookService.PageId}|{Services.FacebookService.PageId}|2", channel.Channel.GetRtmpConfig("live_video_post_as"));
			Assert.Equal("Facebook Live - Seed Page", channel.Channel.Name);
			// Callback values arrive URL-escaped, so they are unescaped before matching.
			var callbacks = balloon.Callbacks.ToDictionary(c => c.Key, c => Uri.UnescapeDataString(c.Value));
			Assert.Contains("\"1080p@60\" : { \"size\" : \"1920 x 1080\", \"bitrate\" : \"6590\"", callbacks["set-resolutions"]);
			Assert.Equal("resolution={\"key\":\"1080p\", \"size\":\"1920 x 1080\"}&is720pluscapable=true", callbacks["set-resolution"]);
			Assert.Equal("service=Facebook Live", callbacks["set-service"]);
		}

		[Fact]
		public void StreamKeyModeSavesThePastedKeyAndStreamsToTheDefaultIngest()
		{
			f.Session.PropsShown = props =>
			{
				// Stream-key mode needs no sign-in; the pasted key becomes the channel's stream
				// name.
				HostFixture.Find<RadioButton>(props, "rbAuthStreamKey").Checked = true;
				HostFixture.Find<TextBox>(props, "txtStreamName").Text = "FB-persistent-key-1234567";
				HostFixture.Click(props, "btnOK");
			};
			var channel = f.Session.AddChannel(PropsType);
			Assert.Equal("FB-persistent-key-1234567", channel.Channel.StreamName);
			f.Session.PropsShown = props =>
			{
				HostFixture.Find<TextBox>(props, "txtStreamName").Text = "FB-persistent-key-7654321";
				HostFixture.Click(props, "btnOK");
			};
			f.Session.EditChannel(channel);
			// Editing the key renames the channel after it, here with 7654321.
			Assert.Equal("Facebook Live - 7654321", channel.Channel.Name);

			var live = f.Session.GoLive(channel);
			try
			{
				// Without sign-in the stream goes under the pasted key to the default rtmps ingest
				// address.
				Assert.Equal($"rtmps://127.0.0.1:{HostFixture.Services.Ingest.Port}/rtmp/", live.Args.RtmpUrl);
				Assert.True(SpinWait.SpinUntil(() => HostFixture.Services.Ingest.IsLive("FB-persistent-key-7654321"), 5000));
				((BriviRa.StreamingSdk.StreamMonitor)live.Monitor).Poll();
				// The single Poll above is enough for the monitor to issue the go-live reminder
				// notice.
				Assert.Contains("notice: msgGoLiveReminder", f.Host.Log);
			}
			finally { f.Session.Stop(live); }
		}

		[Fact]
		public void TheWizardSignsInTestsBandwidthAndCpuAndSavesTheRecommendation()
		{
			var videos = Facebook.Videos.Count;
			CefControl wizard = null;
			f.Session.PropsShown = props =>
			{
				// The wizard page is driven by page calls; the login click starts sign-in and the
				// tests, whose results arrive as set-config callbacks.
				wizard = HostFixture.Find<CefControl>(props, "cefWizard");
				wizard.SendPageCall("login-button-clicked", "");
				// Pumps messages for up to five seconds until the last set-config reports the form
				// state, meaning the results are in.
				Assert.True(SpinWait.SpinUntil(() => { Application.DoEvents(); return Config(wizard)?.state == "form"; }, 5000));
				var config = Config(wizard);
				// Saving answers with the wizard's own recommended format and bitrate, with
				// recording on.
				wizard.SendPageCall("save-button-clicked", $"post_to=user&post_as={Services.FacebookService.UserId}&format={config.format_threshold}&encoder=libx264ext&bitrate={config.recommended_bitrate}&save_video=1");
			};
			var channel = f.Session.AddChannel(PropsType);

			var result = Config(wizard);
			// The recommendation must be positive and within the threshold; the channel stores it
			// with a k suffix and takes its height from the first number of format_threshold.
			Assert.True(result.recommended_bitrate > 0 && result.bitrate_threshold >= result.recommended_bitrate);
			Assert.Equal(result.recommended_bitrate + "k", channel.Channel.MaxBitrate);
			Assert.Equal(result.format_threshold.Split('x')[0], channel.Channel.VideoHeight.ToString());
			Assert.True(channel.Channel.RecordStream);
			// The wizard must leave no video behind on the service.
			Assert.Equal(videos, Facebook.Videos.Count);
			// The CPU test must have run, as its log line shows.
			Assert.Contains(f.Host.Log, l => l.StartsWith("cpu test: "));
		}

		/// <summary>The last configuration the wizard page was sent.</summary>
		static global::FacebookLive.WizardConfig Config(CefControl wizard)
		{
			// Locked because the callback list may still be growing while it is read;
			// LastOrDefault gives the latest config, or null before the first.
			lock (wizard.Callbacks)
				return wizard.Callbacks.Where(c => c.Key == "set-config").Select(c => new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<global::FacebookLive.WizardConfig>(c.Value)).LastOrDefault();
		}

		[Fact]
		public void StreamInfoIsSetThroughThePrestreamPageWithItsLookups()
		{
			CefForm page = null;
			// Answers the pre-stream page once it loads: each lookup gets a matching
			// -lookup-callback, then start-broadcast submits the form.
			Action<CefForm> answer = p =>
			{
				page = p;
				p.SendPageCall("content-lookup", "q=mus&values=");
				p.SendPageCall("content-lookup", "q=nothing-like-this&values=");
				p.SendPageCall("place-lookup", "q=park");
				p.SendPageCall("place-lookup", "q=nowhere-xyz");
				p.SendPageCall("game-lookup", "q=che");
				p.SendPageCall("country-lookup", "q=ca&values=US");
				p.SendPageCall("start-broadcast", "title=My%20show&description=Live%20cooking&tags=6003107902433&checkin=110000001&videogame=Chess&game_id=&privacy=ALL_FRIENDS&locations=CA&useStreamInfo=true");
			};
			// Added just before the click and removed in finally, so no later test's page is
			// answered by it.
			CefForm.PageLoaded += answer;
			HostChannel channel;
			try { channel = AddSignedInChannel(props => HostFixture.Click(props, "btnSetStreamInfo")); }
			finally { CefForm.PageLoaded -= answer; }

			// Only lookup answers are kept, in call order; a query with no match gives an empty
			// value object.
			var callbacks = page.Callbacks.Where(c => c.Key.EndsWith("-lookup-callback")).Select(c => c.Key + " " + c.Value).ToList();
			Assert.Equal(new[]
			{
				"content-lookup-callback {\"value\":{\"6003107902433\":\"Music\"},\"err\":null}",
				"content-lookup-callback {\"value\":{},\"err\":null}",
				"place-lookup-callback {\"value\":{\"110000001\":\"Central Park\"},\"err\":null}",
				"place-lookup-callback {\"value\":{},\"err\":null}",
				"game-lookup-callback {\"value\":{\"120000002\":\"Chess\"},\"err\":null}",
				"country-lookup-callback {\"value\":{\"CA\":\"Canada\"},\"err\":null}",
			}, callbacks);
			var info = BriviRa.Quamelix.AddinFramework.Utils.FromJson<global::FacebookLive.PreBroadcastParams>(channel.Channel.StreamInfo);
			// The submitted fields are saved as the channel's stream info, with the game id found
			// from the game name though none was sent.
			Assert.Equal(new[] { "My show", "Live cooking", "6003107902433,6014257998345", "110000001", "Chess", "120000002", "ALL_FRIENDS", "CA" },
				new[] { info.title, info.description, info.tags, info.checkin, info.videogame, info.game_id, info.privacy, info.locations });
			Assert.True(info.useStreamInfo);
		}

		[Fact]
		public void AStoredGameNamedInSeveralWordsIsFoundForThePrestreamPage()
		{
			// Games is read by the service under this lock, so the entry is added and removed
			// under it too.
			lock (HostFixture.Services) Facebook.Games["120000009"] = "Grand Theft Auto";
			var channel = AddSignedInChannel();
			// The stored info names a multi-word game but has no game_id, so the add-in must look
			// the name up before showing the page.
			channel.Channel.StreamInfo = "{\"title\":\"t\",\"videogame\":\"Grand Theft Auto\"}";
			CefForm page = null;
			Action<CefForm> seen = p => page = p;
			CefForm.PageLoaded += seen;
			try { f.Session.Stop(f.GoLive(channel, StartBroadcast)); }
			finally
			{
				CefForm.PageLoaded -= seen;
				lock (HostFixture.Services) Facebook.Games.Remove("120000009");
			}
			// The show-prestream-dialog call must carry the id found for that name.
			Assert.Contains("\"game_id\":\"120000009\"", page.Callbacks.First(c => c.Key == "show-prestream-dialog").Value);
		}

		/// <summary>The start-broadcast parameters the pre-stream page answers with when going live.</summary>
		const string StartBroadcast = "title=On%20air&description=&tags=&checkin=&videogame=&game_id=&privacy=EVERYONE&locations=&useStreamInfo=false";

		/// <summary>
		/// Finds the service's video by the stream key the add-in streamed with.
		/// </summary>
		static Services.FacebookService.Video VideoOf(LiveStream live) => Facebook.Videos.Values.Single(v => v.StreamKey == live.Args.StreamName);

		[Fact]
		public void GoingLiveCreatesALiveVideoOnTheTargetAndShowsItsAddressKeyAndLink()
		{
			var live = f.GoLive(AddSignedInChannel(), StartBroadcast);
			try
			{
				var video = VideoOf(live);
				Assert.Equal(Services.FacebookService.UserId, video.Target);
				// The created video takes the submitted title and privacy and is published.
				Assert.Equal(("On air", "EVERYONE", true), (video.Title, video.Privacy, video.Published));
				Assert.Equal($"rtmp://127.0.0.1:{HostFixture.Services.Ingest.Port}/rtmp/", live.Args.RtmpUrl);
				Assert.Equal($"https://www.facebook.com/{video.Target}/videos/{video.id}/", live.Args.ShareLink);
				Assert.True(SpinWait.SpinUntil(() => Facebook.Status(video) == "LIVE", 5000));
				// The stream key is not saved back into the channel.
				Assert.Equal("", live.Channel.Channel.StreamName);
			}
			finally { f.Session.Stop(live); }
		}

		[Fact]
		public void ScheduledLiveVideosAreCreatedAndEditedFromThePropertiesForm()
		{
			string created = null;
			Action<CefForm> manage = p =>
			{
				// An empty id creates a scheduled video; saving again with its id and type
				// scheduled edits it.
				p.SendPageCall("save-broadcast", "id=&title=Planned&description=&checkin=&privacy=EVERYONE&tags=&videogame=&game_id=&type=&date=2030-01-02&time=10:00&locations=");
				created = Facebook.Videos.Values.Last().id;
				p.SendPageCall("save-broadcast", $"id={created}&title=Moved&description=Later&checkin=&privacy=EVERYONE&tags=&videogame=&game_id=&type=scheduled&date=2030-01-03&time=11:30&locations=");
				p.SendPageCall("close-dialog", "");
			};
			CefForm.PageLoaded += manage;
			try { AddSignedInChannel(props => HostFixture.Click(props, "btnManageScheduledLiveVideos")); }
			finally { CefForm.PageLoaded -= manage; }

			var video = Facebook.Videos[created];
			Assert.Equal(("Moved", "Later", "UNPUBLISHED"), (video.Title, video.Description, Facebook.Status(video)));
			// Date and time are taken as local time, so the expected start is built from a local
			// DateTime.
			Assert.Equal(new DateTimeOffset(new DateTime(2030, 1, 3, 11, 30, 0, DateTimeKind.Local)).ToUnixTimeSeconds(), video.PlannedStart);
			// The update message may appear after the page has closed, so messages are pumped
			// while waiting.
			Assert.True(SpinWait.SpinUntil(() => { Application.DoEvents(); return HostFixture.Messages().Contains("msgScheduledLiveUpdated"); }, 5000));
			Assert.Contains("msgScheduledLiveCreated", HostFixture.Messages());
		}

		[Fact]
		public void TheMonitorShowsViewersAndStopsTheStreamAtTheTimeLimit()
		{
			var live = f.GoLive(AddSignedInChannel(), StartBroadcast);
			var monitor = (BriviRa.StreamingSdk.StreamMonitor)live.Monitor;
			try
			{
				// The monitor starts with an eight-hour limit, then the service reports nine
				// minutes, which gives only a notice, and zero, which requests a stop.
				Assert.Equal(8 * 3600, ((global::FacebookLive.FacebookLiveStreamMonitor)monitor).FacebookLiveTimeLimit);
				var video = VideoOf(live);
				Assert.True(SpinWait.SpinUntil(() => HostFixture.Services.Ingest.IsLive(video.StreamKey), 5000));
				// Each watch request counts one viewer, so two requests give two at the next Poll.
				HostFixture.Get($"/facebook/watch/{video.id}");
				HostFixture.Get($"/facebook/watch/{video.id}");
				Facebook.TimeLimitSeconds = 9 * 60;
				monitor.Poll();
				Assert.Equal(2, live.Monitor.Viewers);
				Assert.Contains("notice: msgStreamTimeLimitUpdate |  | info", f.Host.Log);
				Assert.False(monitor.StopRequested);

				Facebook.TimeLimitSeconds = 0;
				monitor.Poll();
				Assert.True(monitor.StopRequested);
				Assert.Contains("msgStreamTimeLimitReached", HostFixture.Messages());
			}
			finally
			{
				// Puts back the shared limit for later tests.
				Facebook.TimeLimitSeconds = 8 * 3600;
				f.Session.Stop(live);
			}
		}

		[Fact]
		public void AdBreaksRunOnlyWhereSupportedAndOnceTheVideoHasViewers()
		{
			var live = f.GoLive(AddSignedInChannel(), StartBroadcast);
			var video = VideoOf(live);
			try
			{
				Assert.True(SpinWait.SpinUntil(() => HostFixture.Services.Ingest.IsLive(video.StreamKey), 5000));
				// Ads stay off until FACEBOOKSUPPORTADS is set; once on, the first request fails
				// for lack of viewers.
				Assert.False(f.Session.ShowAds(live));
				Environment.SetEnvironmentVariable("FACEBOOKSUPPORTADS", "1");
				Assert.True(f.Session.ShowAds(live));
				Assert.Contains(f.Host.Log, l => l.StartsWith("notice: msgAdBreakFailMinimumViewers"));

				// With a viewer, the next ShowAds prepares the break and the one after runs it,
				// which pauses and resumes the stream and records one break on the video.
				HostFixture.Get($"/facebook/watch/{video.id}");
				f.Session.ShowAds(live);
				var monitor = (BriviRa.StreamingSdk.StreamMonitor)live.Monitor;
				Assert.True(SpinWait.SpinUntil(() => monitor.Properties.TryGetValue("PropAdsStatus", out var status) && (string)status == "msgAdBreakPreparedNoHotkey", 5000));
				Assert.True(video.AdBreakIntent);
				f.Session.ShowAds(live);
				Assert.True(SpinWait.SpinUntil(() => f.Host.Log.Contains("stream resumed: " + live.Channel.Channel.Name), 10000));
				Assert.Single(video.AdBreaks);
				Assert.Contains("stream paused: " + live.Channel.Channel.Name, f.Host.Log);
			}
			finally
			{
				Environment.SetEnvironmentVariable("FACEBOOKSUPPORTADS", null);
				f.Session.Stop(live);
			}
		}

		[Fact]
		public void CallingOffAnAdBreakCountsDownInSeconds()
		{
			var live = f.GoLive(AddSignedInChannel(), StartBroadcast);
			var monitor = (BriviRa.StreamingSdk.StreamMonitor)live.Monitor;
			Environment.SetEnvironmentVariable("FACEBOOKSUPPORTADS", "1");
			// A long preparing time keeps the break pending, so the second ShowAds calls it off
			// while it is still preparing.
			Facebook.AdPreparingMs = 60000;
			try
			{
				Assert.True(SpinWait.SpinUntil(() => HostFixture.Services.Ingest.IsLive(VideoOf(live).StreamKey), 5000));
				HostFixture.Get($"/facebook/watch/{VideoOf(live).id}");
				f.Session.ShowAds(live);
				f.Session.ShowAds(live);
				// The countdown starts at the monitor interval in seconds, e.g. 1000 ms gives 1;
				// Properties is locked because the monitor may update it meanwhile.
				lock (monitor.Properties) Assert.Equal(monitor.Interval / 1000, Convert.ToInt32(monitor.Properties["PropAdsStatusCountdown"]));
			}
			finally
			{
				Facebook.AdPreparingMs = 1000;
				Environment.SetEnvironmentVariable("FACEBOOKSUPPORTADS", null);
				f.Session.Stop(live);
			}
		}

		[Fact]
		public void StoppingEndsTheLiveVideo()
		{
			var live = f.GoLive(AddSignedInChannel(), StartBroadcast);
			var video = VideoOf(live);
			Assert.True(SpinWait.SpinUntil(() => HostFixture.Services.Ingest.IsLive(video.StreamKey), 5000));
			f.Session.Stop(live);
			// Stopping ends the live video, which the service then reports as VOD.
			Assert.Equal("VOD", Facebook.Status(video));
		}

		[Fact]
		public void ASavedVideoIsDeletedFromThePrestreamPage()
		{
			var channel = AddSignedInChannel();
			// A video on the user's target dated a day ahead, added to the service after the
			// channel exists.
			var saved = new Services.FacebookService.Video { id = "590001", Target = Services.FacebookService.UserId, Title = "Saved", PlannedStart = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds() };
			Facebook.Videos[saved.id] = saved;
			// AutoAnswer confirms the yes/no delete prompt and acknowledges any other box.
			frmMessageBox.AutoAnswer = (text, buttons) => buttons == MessageBoxButtons.YesNo ? DialogResult.Yes : DialogResult.OK;
			CefForm page = null;
			Action<CefForm> delete = p =>
			{
				page = p;
				// The page asks for the video's details, deletes it and closes; closing without
				// starting makes GoLive return null.
				p.SendPageCall("get-facebook-live-details", "value=" + saved.id);
				p.SendPageCall("delete-saved-live", "value=" + saved.id);
				p.SendPageCall("close-dialog", "");
			};
			CefForm.PageLoaded += delete;
			try { Assert.Null(f.Session.GoLive(channel)); }
			finally { CefForm.PageLoaded -= delete; }

			Assert.False(Facebook.Videos.ContainsKey(saved.id));
			// The delete must be echoed to the page with the same value.
			Assert.Contains(new System.Collections.Generic.KeyValuePair<string, string>("delete-saved-live-callback", "value=" + saved.id), page.Callbacks);
			Assert.Contains("msgConfirmDeleteScheduledLive", HostFixture.Messages());
		}

		[Fact]
		public void TheHostExchangesACodeReadsTheTokenAndExchangesStreamInfo()
		{
			var channel = AddSignedInChannel();
			// A fresh sign-in code from the service's authorize address, for the host-side
			// exchange.
			var code = HostFixture.AuthorizationCode("/facebook/www/v3.2/dialog/oauth?client_id=placeholder-FacebookAppKey&redirect_uri=x&scope=publish_video");

			// The exchange returns JSON with the user name, token and a storageId.
			var exchanged = BriviRa.Quamelix.AddinFramework.Utils.FromJson<BriviRa.Quamelix.AddinFramework.Classes.XbcConfigTokenObject>(f.Session.CreateForm(PropsType, null, true).OAuth.ExchangeOAuthCodeToToken(code));
			Assert.Equal("Seed User", exchanged.username);
			var props = f.Session.CreateForm(PropsType, channel.Channel, false);
			// Passing that storageId to another form's GetTokenDetails3 must restore the same
			// token.
			var restored = BriviRa.Quamelix.AddinFramework.Utils.FromJson<BriviRa.Quamelix.AddinFramework.Classes.XbcConfigTokenObject>(props.OAuth.GetTokenDetails3(exchanged.storageId));
			Assert.Equal(exchanged.token, restored.token);
			Assert.Equal((exchanged.token, Services.FacebookService.UserId), (props.OAuth.GetTokenDetails().token, props.OAuth.GetTokenDetails().id));

			// GetPrestreamParams reports the channel's post target and user ids along with its
			// stream info.
			Assert.Contains("\"postOn\":0,\"postAs\":\"100001|100001\",\"userId\":\"100001\",\"targetId\":\"100001\"", props.OAuth.GetPrestreamParams());
			// SetPrestreamParams writes the host's fields into the channel's stream info,
			// resolving the game id from the game name.
			Assert.True(props.OAuth.SetPrestreamParams("{\"title\":\"From the host\",\"videogame\":\"Chess\"}"));
			Assert.Contains("\"title\":\"From the host\"", props.OAuth.GetPrestreamParams());
			var info = BriviRa.Quamelix.AddinFramework.Utils.FromJson<global::FacebookLive.PreBroadcastParams>(channel.Channel.StreamInfo);
			Assert.Equal(("From the host", "120000002"), (info.title, info.game_id));
		}

		[Fact]
		public void GoingLiveSignedOutWithoutAStreamKeyGivesTheAddinsMessage()
		{
			var channel = AddSignedInChannel();
			var props = f.Session.CreateForm(PropsType, channel.Channel, false);
			props.OAuth.GetTokenDetails();
			// the user signs out (in another window) once the host has read the channel's account
			Action<string> signOut = line => { if (line.StartsWith("account: ")) f.Host.StoreShareServiceData(props.ProfileId2, "{}"); };
			// Attached only after the direct GetTokenDetails call, so just the account read inside
			// GoLive triggers the sign-out.
			f.Host.Logged += signOut;
			try { Assert.Null(f.Session.GoLive(channel)); }
			finally { f.Host.Logged -= signOut; }
			// Emptying the stored profile leaves GoLive without a valid token, so it stops with
			// the expired-or-invalid message.
			Assert.Contains("msgAuthExpiredOrInvalid", HostFixture.Messages());
		}

		public void Dispose() => f.Dispose();
	}
}
